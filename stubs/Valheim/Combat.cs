// Stand-in for the game's combat: HitData, weapon Attack (melee and area swings hit every character within
// range), area effects (Aoe), Projectile and ArcheryTarget, each damaging and then training the skill.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class HitData
{
    public float m_damage;
    public Skills.SkillType m_skill;
    private Character m_attacker;

    public float GetTotalDamage() => m_damage;
    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

[Serializable]
public partial class Attack
{
    public float m_attackRange = 1.5f;
    public float m_raiseSkillAmount = 1f;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;

    public void DoMeleeAttack() => Strike();
    public void DoAreaAttack() => Strike();

    // Hits every living character within range of the attacker; a swing that hit trains the weapon's skill.
    private void Strike()
    {
        var skill = m_weapon != null ? m_weapon.m_shared.m_skillType : Skills.SkillType.None;
        bool hitSomething = false;
        foreach (var target in new List<Character>(Character.GetAllCharacters()))
        {
            if (target == m_character || target.IsDead() ||
                Vector3.Distance(target.transform.position, m_character.transform.position) > m_attackRange) continue;
            var hit = new HitData { m_damage = m_weapon != null ? m_weapon.m_shared.m_damages : 1f, m_skill = skill };
            hit.SetAttacker(m_character);
            target.Damage(hit);
            hitSomething = true;
        }
        if (hitSomething) m_character.RaiseSkill(skill, m_raiseSkillAmount);
    }
}

public partial class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public float m_damage;
    public Character m_owner;
    public Skills.SkillType m_skill;
    private bool m_gaveSkill;

    // Hits every character other than the owner within the radius.
    public void CheckHits()
    {
        foreach (var character in new List<Character>(Character.GetAllCharacters()))
            if (character != m_owner && Vector3.Distance(character.transform.position, transform.position) <= m_radius)
                OnHit(character);
    }

    // Damages the character; the first hit of this area effect trains the owner's skill.
    public bool OnHit(Character character)
    {
        if (character.IsDead()) return false;
        var hit = new HitData { m_damage = m_damage, m_skill = m_skill };
        hit.SetAttacker(m_owner);
        character.Damage(hit);
        if (!m_gaveSkill && m_owner != null)
        {
            m_gaveSkill = true;
            m_owner.RaiseSkill(m_skill, 1f);
        }
        return true;
    }
}

public partial class Projectile : MonoBehaviour
{
    public float m_damage;
    public float m_raiseSkillAmount = 1f;
    public Character m_owner;
    public Skills.SkillType m_skill;

    public void OnHit(Character character)
    {
        var hit = new HitData { m_damage = m_damage, m_skill = m_skill };
        hit.SetAttacker(m_owner);
        character.Damage(hit);
        if (m_owner != null) m_owner.RaiseSkill(m_skill, m_raiseSkillAmount);
    }
}

public partial class ArcheryTarget : MonoBehaviour
{
    public void OnProjectileHit(Character owner, Projectile projectile)
    {
        if (owner != null) owner.RaiseSkill(projectile.m_skill, projectile.m_raiseSkillAmount);
    }
}
