/*
 * Marks bosses from order six onward, plus two named prefabs, as eligible.
 */
namespace LanbeNor;
internal static class BossHealthRules
{
    internal static bool ReceivesBonus(int bossOrder, string prefab)
    {
        return bossOrder >= 6 ||
            prefab == "FrozenKing" || prefab == "FrozenKing_p2";
    }
}
