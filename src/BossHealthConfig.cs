/*
 * Binds the single boss health multiplier, limited to 0.01..100. BossHealthPatches reads it only
 * when an eligible boss has no multiplier stored yet.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;
internal sealed class BossHealthConfig
{
    internal ConfigEntry<float> BossHealthMultiplier { get; }

    internal BossHealthConfig(ConfigFile config)
    {
        BossHealthMultiplier = config.BindConfig(
            "Bosses",
            "BossHealthMultiplier",
            2f,
            "Health multiplier for newly spawned bosses from Mistlands onward. Earlier bosses use normal health; their saved old multipliers are removed while preserving health percentage. Eligible bosses retain their spawn multiplier after saves, reloads and later config changes. 1 uses normal health. Multiplayer scaling still applies.",
            acceptableValues: new AcceptableValueRange<float>(0.01f, 100f));
    }
}
