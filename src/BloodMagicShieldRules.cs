/*
 * Holds the arithmetic for the blood magic shield and for skill gain. It covers how much of a
 * shield one hit used up, the damage left after a recast, the whole remaining percentage, and a
 * skill raise that carries leftover XP across level boundaries.
 */
using System;

namespace LanbeNor;
internal static class BloodMagicShieldRules
{
    internal static float DepletedFraction(
        float capacity,
        float damageBefore,
        float hitDamage)
    {
        if (!(capacity > 0) || !(hitDamage > 0))
        {
            return 0;
        }

        // Only the shield still standing counts: capacity 100, damage 80 and a hit of 50 give
        // min(50, 20) / 100 = 0.2.
        float usableDamageBefore = Math.Max(0, capacity - damageBefore);
        return Math.Min(hitDamage, usableDamageBefore) / capacity;
    }

    internal static float ReplenishedDamage(
        float capacity,
        float damage,
        float skillLevel,
        float percentAtZero,
        float percentAtHundred)
    {
        float level = Math.Max(0, Math.Min(100, skillLevel));
        // Skill is clamped to 0..100 first. With 10 and 30 at skill 50 the percent is 20, so
        // capacity 200 and damage 150 leave 150 - 40 = 110, never below 0.
        float percent = percentAtZero +
            ((percentAtHundred - percentAtZero) * level / 100);
        float restoration = percent / 100;
        return Math.Max(0, damage - (capacity * restoration));
    }

    internal static int RemainingPercent(
        float capacity,
        float damage)
    {
        if (capacity <= 0)
        {
            return 0;
        }

        double remaining = Math.Max(0d,
            Math.Min(1d, ((double)capacity - damage) / capacity));
        // Rounding up means any shield left shows at least 1%: capacity 100 with damage 99.5 gives
        // 0.5, reported as 1.
        return (int)Math.Ceiling(100 * remaining);
    }

    internal static bool RaiseWithOverflow(
        Skills.Skill skill,
        float experience,
        Func<float, float> multiplierAt)
    {
        if (skill.m_level >= 100f || experience <= 0f ||
            float.IsNaN(experience) || float.IsInfinity(experience))
        {
            return false;
        }

        float startingLevel = skill.m_level;
        double accumulator = skill.m_accumulator;
        double nextLevelXp = (0.5 * Math.Pow(Math.Floor(skill.m_level + 1f), 1.5))
            + 0.5;
        float effectiveXp = multiplierAt(
            skill.m_level + (float)(accumulator / nextLevelXp));
        // Experience is divided by the multiplier at the starting point, and each level multiplies
        // by its own again, so XP spilling past a boundary is rescaled to the next level's rate.
        // With a constant multiplier of 1 at level 10, 20 XP clears the 18.74 needed for level 11
        // and leaves 1.26 in the accumulator.
        double remainingLevelXp = experience / effectiveXp;
        while (skill.m_level < 100f)
        {
            nextLevelXp = (0.5 * Math.Pow(Math.Floor(skill.m_level + 1f), 1.5)) + 0.5;
            effectiveXp = multiplierAt(
                skill.m_level + (float)(accumulator / nextLevelXp));
            double levelXpRequired = (nextLevelXp - accumulator) / effectiveXp;
            if (remainingLevelXp < levelXpRequired)
            {
                accumulator += remainingLevelXp * effectiveXp;
                break;
            }
            remainingLevelXp -= levelXpRequired;
            skill.m_level = Math.Min(100f, skill.m_level + 1f);
            accumulator = 0;
        }

        skill.m_accumulator = skill.m_level >= 100f ? 0f : (float)accumulator;
        return skill.m_level > startingLevel;
    }
}
