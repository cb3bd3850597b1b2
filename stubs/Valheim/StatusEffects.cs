// Stand-in for the game's status effects: StatusEffect (time to live, lifecycle hooks, icon text), SE_Shield
// (absorbs damage up to a skill-scaled capacity, trains a skill on its caster when it breaks) and SEMan, the
// character's list of running effects.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;
    protected Character m_attacker;

    public int NameHash() => name.GetStableHashCode();

    // A running copy keeps the name, so it is found again by its name hash.
    public StatusEffect Clone()
    {
        var copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character) => m_character = character;
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual void ResetTime() => m_time = 0f;
    public float GetRemaningTime() => m_ttl - m_time;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void Stop() { }
    public virtual void OnDestroy() { }

    // The time left as "m:ss", or seconds under a minute; nothing without a time to live.
    public virtual string GetIconText()
    {
        int seconds = Mathf.CeilToInt(m_ttl - m_time);
        if (m_ttl <= 0f || seconds <= 0) return "";
        return seconds >= 60 ? seconds / 60 + ":" + (seconds % 60).ToString("00") : seconds.ToString();
    }
}

public partial class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public Skills.SkillType m_levelUpSkillOnBreak;
    public float m_levelUpSkillFactor = 1f;
    public float m_totalAbsorbDamage;
    public float m_damage;

    public override void SetLevel(int itemLevel, float skillLevel) =>
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        m_damage += hit.GetTotalDamage();
        hit.m_damage = 0f;
    }

    public override bool IsDone()
    {
        if (m_damage < m_totalAbsorbDamage) return base.IsDone();
        if (m_levelUpSkillOnBreak != Skills.SkillType.None && m_attacker != null)
            m_attacker.RaiseSkill(m_levelUpSkillOnBreak, m_levelUpSkillFactor);
        return true;
    }
}

public partial class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(effect => effect.NameHash() == nameHash);

    // A running effect of the same name is refreshed; otherwise a copy starts on this character.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var effect = GetStatusEffect(statusEffect.NameHash());
        if (effect != null)
        {
            if (!resetTime) return effect;
            effect.ResetTime();
            effect.SetLevel(itemLevel, skillLevel);
            return effect;
        }
        effect = statusEffect.Clone();
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        effect.SetLevel(itemLevel, skillLevel);
        return effect;
    }

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (!effect.IsDone()) continue;
            effect.Stop();
            m_statusEffects.Remove(effect);
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (var effect in m_statusEffects.ToArray()) effect.OnDamaged(hit, attacker);
    }
}
