/*
 * Pure helpers for the experience scaling: which skills count as combat, how a target's multiplier
 * is built from biome and stars, and how a biome bonus fades as the skill rises. BiomeIndex ranks
 * eight biomes 1 to 8 and gives 0 to any other, and NativeBiome maps a creature prefab name to its
 * home biome.
 */
using System;
using System.Linq;

namespace LanbeNor;

internal static class ExperienceRules
{
    internal static bool IsCombatSkill(Skills.SkillType skill)
    {
        // Relies on the enum order: every value from Swords through Unarmed counts, and Crossbows
        // is added by name.
        return (skill >= Skills.SkillType.Swords && skill <= Skills.SkillType.Unarmed) || skill == Skills.SkillType.Crossbows;
    }

    internal static float Multiplier(float biomeMultiplier, int stars, float bonusPerStar)
    {
        // Each star adds bonusPerStar to a base of 1 before the biome factor applies: biome 1.5
        // with 2 stars at 0.25 each gives 1.5 × 1.5 = 2.25.
        return biomeMultiplier * (1f + stars * bonusPerStar);
    }

    internal static int BiomeIndex(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return 1;
            case Heightmap.Biome.BlackForest: return 2;
            case Heightmap.Biome.Swamp: return 3;
            case Heightmap.Biome.Mountain: return 4;
            case Heightmap.Biome.Plains: return 5;
            case Heightmap.Biome.Mistlands: return 6;
            case Heightmap.Biome.AshLands: return 7;
            case Heightmap.Biome.DeepNorth: return 8;
            // Ocean, None and any unlisted biome fall to 0, which BiomeMultiplier treats as no
            // biome bonus.
            default: return 0;
        }
    }

    internal static float BiomeMultiplier(int biomeIndex, float skillPosition)
    {
        if (biomeIndex == 0)
        {
            return 1f;
        }
        // The bonus starts at 1 + index at position 0 and drops by 8 per 100 positions, floored at
        // 1: Plains (5) at position 25 gives max(1, 6 − 2) = 4, and at 75 gives max(1, 6 − 6) = 1.
        // DeepNorth (8) only reaches 1 at position 100.
        return Math.Max(1f, 1f + biomeIndex - 8f * skillPosition / 100f);
    }

    internal static float SkillPosition(Skills skills, Skills.SkillType skillType)
    {
        // Null skills or a skill type absent from the list gives position 0, which yields the
        // largest biome bonus.
        var skill = skills?.GetSkillList().FirstOrDefault(value => value.m_info.m_skill == skillType);
        // Adds GetLevelPercentage to the whole level and caps the sum at 100, the top of the range
        // BiomeMultiplier is tuned for.
        return skill != null ? Math.Min(100f, skill.m_level + skill.GetLevelPercentage()) : 0f;
    }

    internal static Heightmap.Biome NativeBiome(string prefab)
    {
        switch (prefab)
        {
            case "Boar":
            case "Deer":
            case "Neck":
            case "Greyling":
            case "Eikthyr":
            case "Skeleton_Meadows":
            case "Skeleton_Meadows_noarcher":
                return Heightmap.Biome.Meadows;
            case "Skeleton":
            case "gd_king":
            case "Greydwarf_Shaman":
            case "Greydwarf":
            case "TentaRoot":
            case "Greydwarf_Elite":
            case "Skeleton_Poison":
            case "Skeleton_Hildir":
            case "Skeleton_NoArcher":
            case "Skeleton_Hildir_nochest":
            case "Ghost":
            case "Troll":
                return Heightmap.Biome.BlackForest;
            case "Blob":
            case "Surtling":
            case "Bonemass":
            case "BlobElite":
            case "BogWitchKvastur":
            case "Skeleton_Swamps":
            case "Leech":
            case "Draugr":
            case "Wraith":
            case "Draugr_Ranged":
            case "Draugr_Elite":
            case "Abomination":
            case "Skeleton_Swamps_noarcher":
                return Heightmap.Biome.Swamp;
            case "Wolf":
            case "Fenring":
            case "Hatchling":
            case "Fenring_Cultist":
            case "Dragon":
            case "Ulv":
            case "Bat":
            case "StoneGolem":
            case "Fenring_Cultist_Hildir":
            case "Skeleton_Mountains":
            case "Skeleton_Mountains_noarcher":
                return Heightmap.Biome.Mountain;
            case "BlobTar":
            case "GoblinBruteBros":
            case "GoblinBruteBros_nochest":
            case "Goblin":
            case "GoblinShaman":
            case "GoblinBrute":
            case "Deathsquito":
            case "Lox":
            case "GoblinKing":
            case "GoblinBrute_Hildir":
            case "GoblinShaman_Hildir_nochest":
            case "GoblinShaman_Hildir":
                return Heightmap.Biome.Plains;
            case "Tick":
            case "Hare":
            case "Dverger":
            case "Gjall":
            case "Seeker":
            case "SeekerBrute":
            case "SeekerBrood":
            case "DvergerMage":
            case "SeekerQueen":
                return Heightmap.Biome.Mistlands;
            case "BlobLava":
            case "Asksvin":
            case "Volture":
            case "Charred_Twitcher":
            case "DvergerAshlands":
            case "Fader":
            case "Morgen":
            case "Charred_Melee":
            case "Charred_Mage":
            case "Morgen_NonSleeping":
            case "Charred_Archer":
            case "FallenValkyrie":
            case "BonemawSerpent":
            case "Charred_Melee_Dyrnwyn":
                return Heightmap.Biome.AshLands;
            case "Elaking":
            case "Writhan":
            case "Greydwarf_Frozen":
            case "DvergerDeepNorth":
            case "Greydwarf_Shaman_Frozen":
            case "Barka":
            case "Moose":
            case "JotunWarrior":
            case "ElakingMole":
            case "JotunWitch":
            case "TrollFrost":
            case "Skeleton_DeepNorth":
            case "ElakingLantern":
            case "JotunWarriorDualWield":
                return Heightmap.Biome.DeepNorth;
            case "Serpent":
                // Ocean has no BiomeIndex rank, so a serpent gets index 0 and no biome bonus.
                return Heightmap.Biome.Ocean;
            default:
                // Unlisted prefabs give None, which also maps to index 0.
                return Heightmap.Biome.None;
        }
    }
}
