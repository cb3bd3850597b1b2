/*
 * Holds the experience settings and turns them into multipliers for a skill and for the target
 * that was hit. TargetExperience pairs a biome index with a multiplier for one target. Each getter
 * checks Enabled first and returns neutral values when it is off (1, or index 0 with 1), so
 * callers can apply the results unconditionally.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;
internal readonly struct TargetExperience
{
    internal int BiomeIndex { get; }
    internal float Multiplier { get; }

    internal TargetExperience(int biomeIndex, float multiplier)
    {
        BiomeIndex = biomeIndex;
        Multiplier = multiplier;
    }
}

internal sealed class ExperienceConfig
{
    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<float> CombatXpMultiplier { get; }
    internal ConfigEntry<float> NonCombatXpMultiplier { get; }
    internal ConfigEntry<float> DummyMultiplier { get; }
    internal ConfigEntry<float> BonusPerStar { get; }

    internal ExperienceConfig(ConfigFile config)
    {
        AcceptableValueRange<float> nonNegativeFloat =
            new AcceptableValueRange<float>(0f, float.MaxValue);

        Enabled = config.BindConfig(
            "Experience",
            "Enabled",
            true,
            "Enable combat/noncombat XP multipliers and biome, dummy and star XP adjustments. Skill recovery remains separate.");
        CombatXpMultiplier = config.BindConfig(
            "Experience",
            "CombatXpMultiplier",
            2f,
            "Base XP multiplier for combat weapons and blocking, multiplied by target and recovery bonuses.",
            acceptableValues: nonNegativeFloat);
        NonCombatXpMultiplier = config.BindConfig(
            "Experience",
            "NonCombatXpMultiplier",
            2f,
            "Base XP multiplier for all other skills, multiplied by the recovery bonus.",
            acceptableValues: nonNegativeFloat);
        DummyMultiplier = config.BindConfig(
            "Experience",
            "DummyMultiplier",
            0.2f,
            "XP multiplier for training dummies and archery targets, regardless of location. No star bonus.",
            acceptableValues: nonNegativeFloat);
        BonusPerStar = config.BindConfig(
            "Experience",
            "BonusPerStar",
            1f,
            "Additive XP bonus per enemy star: 0.5 gives 1x / 1.5x / 2x for zero / one / two stars.",
            acceptableValues: nonNegativeFloat);
    }

    /// <summary>
    /// With experience adjustments off, dummies give normal XP instead of the reduced rate.
    /// </summary>
    internal float GetDummyMultiplier()
    {
        return Enabled.Value ? DummyMultiplier.Value : 1f;
    }

    internal float GetSkillMultiplier(Skills.SkillType skill)
    {
        if (!Enabled.Value)
        {
            return 1f;
        }

        return ExperienceRules.IsCombatSkill(skill)
            ? CombatXpMultiplier.Value
            : NonCombatXpMultiplier.Value;
    }

    internal TargetExperience GetTarget(Character target)
    {
        if (!Enabled.Value)
        {
            return new TargetExperience(0, 1f);
        }

        // This check runs before the player and tamed test, so any dummy-faction target gets the
        // dummy rate with biome index 0 and no star bonus.
        if (target.GetFaction() == Character.Faction.TrainingDummy)
        {
            return new TargetExperience(0, DummyMultiplier.Value);
        }

        if (target.IsPlayer() || target.IsTamed())
        {
            return new TargetExperience(0, 1f);
        }

        // The biome comes from the prefab name rather than from where the target stands, so an
        // enemy keeps its home biome wherever it is met.
        Heightmap.Biome biome = ExperienceRules.NativeBiome(
            Utils.GetPrefabName(target.gameObject));
        // Stars are level minus one, floored at 0: a level 3 enemy counts two stars.
        int levelBonuses = Math.Max(0, target.GetLevel() - 1);
        // A prefab with no matched biome (None) gets multiplier 1, so its stars add nothing.
        return new TargetExperience(
            ExperienceRules.BiomeIndex(biome),
            biome == Heightmap.Biome.None
                ? 1f
                : ExperienceRules.Multiplier(
                    1f, levelBonuses, BonusPerStar.Value));
    }
}
