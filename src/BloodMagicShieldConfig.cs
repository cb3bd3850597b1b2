/*
 * Binds the Blood magic shield settings into one BepInEx config section. These settings cover the
 * base XP a caster earns when hostile hits wear away a full shield, and an extra factor for
 * shields on non-player characters. They also set the share of a shield's maximum that a recast
 * restores at skill 0 and at skill 100. Each entry is read through its Value, so an edited file
 * takes effect on the next read. The two restore percentages are the endpoints of the linear skill
 * interpolation that BloodMagicShieldRules.ReplenishedDamage performs.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;
internal sealed class BloodMagicShieldConfig
{
    internal ConfigEntry<float> XpPerFullShield { get; }
    internal ConfigEntry<float> NonPlayerXpMultiplier { get; }
    internal ConfigEntry<float> ReplenishPercentAtZero { get; }
    internal ConfigEntry<float> ReplenishPercentAtHundred { get; }

    internal BloodMagicShieldConfig(ConfigFile config)
    {
        XpPerFullShield = config.BindConfig(
            "Blood magic shield",
            "XpPerFullShield",
            40f,
            "Base caster XP per full shield depleted by hostile creatures. Replaces shield-break XP; combat, biome, star, recovery and native XP modifiers still apply. Recasting itself grants no XP.",
            acceptableValues: new AcceptableValueRange<float>(0f, 10000f));
        NonPlayerXpMultiplier = config.BindConfig(
            "Blood magic shield",
            "NonPlayerXpMultiplier",
            0.2f,
            "Further shield-depletion XP multiplier when the protected character is not a player, including summons and tamed creatures. Player shields always use 1x. Other XP modifiers still apply.",
            acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        // Both restore percentages are limited to 0..100, so a single recast can restore at most
        // the shield's full existing maximum.
        ReplenishPercentAtZero = config.BindConfig(
            "Blood magic shield",
            "ReplenishPercentAtZero",
            10f,
            "Percentage of existing maximum shield HP restored by recasting at Blood Magic skill 0. Refreshes duration and preserves the original caster's XP ownership.",
            acceptableValues: new AcceptableValueRange<float>(0f, 100f));
        ReplenishPercentAtHundred = config.BindConfig(
            "Blood magic shield",
            "ReplenishPercentAtHundred",
            30f,
            "Percentage restored at Blood Magic skill 100. Interpolates linearly using the recasting player's native skill level (0 to 100); existing maximum capacity is preserved.",
            acceptableValues: new AcceptableValueRange<float>(0f, 100f));
    }
}
