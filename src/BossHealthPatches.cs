/*
 * Scales boss health by a multiplier saved in each boss's synced network data, so a boss keeps the
 * value it spawned with. When a boss awakes, its owner first strips any bonus from a boss that is
 * no longer eligible. If nothing is stored yet, the owner then saves the configured value for an
 * eligible boss with no saved maximum health, and 1 for any other boss. GetMaxHealthBase
 * multiplies its base result by the saved value for eligible bosses. GetMaxHealth and
 * GetMaxHealthBase also retry the stripping on the owner.
 */
using HarmonyLib;
using Jotunn.Extensions;

namespace LanbeNor;
internal static class BossHealthPatches
{
    /// <summary>
    /// Existing eligible bosses intentionally use their saved spawn
    /// multiplier after reloads and later config changes. Once a broader
    /// exclusion list includes the boss, restore its stored health before
    /// future damage can become a percentage of an inflated ceiling.
    /// </summary>
    private static bool ReceivesBonus(Character character)
    {
        return BossHealthRules.ReceivesBonus(
            character.BossOrder(),
            Utils.GetPrefabName(character.gameObject));
    }

    /// <summary>
    /// Only the owner rewrites the synced data, and only when a usable multiplier other than 1 is
    /// stored; the key is set to 1 first, so the bonus is removed once. Maximum and current health
    /// are both divided, keeping the percentage: multiplier 2 turns maximum 5000 and health 3000
    /// into 2500 and 1500, still 60%.
    /// </summary>
    private static void RemoveExcludedBonus(
        Character character,
        ref float lastHealth)
    {
        if (!character.IsBoss() || ReceivesBonus(character))
        {
            return;
        }

        ZNetView view = character.m_nViewOverride != null
            ? character.m_nViewOverride
            : character.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        ZDO zdo = view.GetZDO();
        if (!zdo.GetFloat(MultiplierKey, out float multiplier) ||
            multiplier == 1f || !(multiplier > 0f) ||
            float.IsInfinity(multiplier))
        {
            return;
        }

        zdo.Set(MultiplierKey, 1f);
        if (zdo.GetFloat(ZDOVars.s_maxHealth, out float storedMaximum))
        {
            storedMaximum /= multiplier;
            zdo.Set(ZDOVars.s_maxHealth, storedMaximum);
            if (zdo.GetFloat(ZDOVars.s_health, out float health))
            {
                health /= multiplier;
                zdo.Set(ZDOVars.s_health, health);
                // The caller's cached last health follows the rescaled value, so it matches the
                // stored health.
                lastHealth = health;
            }
            else
            {
                lastHealth = storedMaximum;
            }
        }
    }

    /// <summary>
    /// Synced float key under which a boss's spawn multiplier is saved; the string is hashed into
    /// the int key that the network data uses.
    /// </summary>
    private static readonly int MultiplierKey =
        "evtetia.sysaro.tweaks.boss-health-multiplier".GetStableHashCode();

    [HarmonyPatch(typeof(Character), "Awake")]
    private static class RememberSpawnMultiplier
    {
        private static void Prefix(
            Character __instance,
            ref float ___m_lastHealth)
        {
            if (!__instance.IsBoss())
            {
                return;
            }
            BossHealthPatches.RemoveExcludedBonus(__instance, ref ___m_lastHealth);

            ZNetView view = __instance.m_nViewOverride != null
                ? __instance.m_nViewOverride
                : __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo.GetFloat(MultiplierKey, out _))
            {
                return;
            }

            // A saved maximum health marks a boss whose health was already stored before any
            // multiplier was recorded, so it is pinned at 1 instead of gaining the bonus on load.
            bool eligible = BossHealthPatches.ReceivesBonus(__instance) &&
                !zdo.GetFloat(ZDOVars.s_maxHealth, out _);
            float multiplier = eligible
                ? Plugin.BossHealthConfig.BossHealthMultiplier.Value
                : 1f;
            zdo.Set(
                MultiplierKey,
                multiplier > 0f && !float.IsInfinity(multiplier)
                    ? multiplier
                    : 1f);
        }
    }

    [HarmonyPatch(typeof(Character), "GetMaxHealth")]
    private static class NormalizeOwnedHealth
    {
        private static void Prefix(
            Character __instance,
            ref float ___m_lastHealth)
        {
            BossHealthPatches.RemoveExcludedBonus(__instance, ref ___m_lastHealth);
        }
    }

    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    private static class ScaleBaseHealth
    {
        private static void Postfix(
            Character __instance,
            ref float __result,
            ref float ___m_lastHealth)
        {
            BossHealthPatches.RemoveExcludedBonus(__instance, ref ___m_lastHealth);
            if (!__instance.IsBoss() ||
                !BossHealthPatches.ReceivesBonus(__instance))
            {
                return;
            }

            ZNetView view = __instance.m_nViewOverride != null
                ? __instance.m_nViewOverride
                : __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() ||
                !view.GetZDO().GetFloat(MultiplierKey, out float multiplier) ||
                !(multiplier > 0f) || float.IsInfinity(multiplier))
            {
                return;
            }

            // This runs on every peer with a valid view, not only the owner, so all clients
            // compute the same scaled maximum. Zero, negative, NaN and infinite values are
            // ignored.
            __result *= multiplier;
        }
    }
}
