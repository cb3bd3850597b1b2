// Stand-in for the game's Skills component: skill definitions, per-skill level and accumulator, raising
// with the game's level curve, the reset on death and saving into the player's package.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    // The game's order: Swords through Unarmed and Crossbows are the combat skills.
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting,
        Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor * Game.m_skillGainRate;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => MathF.Pow(MathF.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;

        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        GetSkill(skillType)?.Raise(factor);
    }

    public float GetSkillLevel(SkillType skillType) => GetSkill(skillType)?.m_level ?? 0f;

    // Makes the skill's entry on first use; null for a skill without a definition.
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var skill)) return skill;
        var info = m_skills.Find(def => def.m_skill == skillType);
        return info == null ? null : m_skillData[skillType] = new Skill(info);
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    /// <summary>
    /// Every skill entry is dropped, so all levels fall back to 0 on death; the game only lowers
    /// each level by a factor.
    /// </summary>
    public void OnDeath() => m_skillData.Clear();

    public void Save(ZPackage pkg)
    {
        // The game writes a format version ahead of the count; this stub starts with the count, so
        // its package layout differs from the game's.
        pkg.Write(m_skillData.Count);
        foreach (var skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var skill = GetSkill((SkillType)pkg.ReadInt());
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
