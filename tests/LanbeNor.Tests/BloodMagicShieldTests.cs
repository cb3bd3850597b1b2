/*
 * Checks the blood magic shield: skill experience for the caster when hostile damage drains a
 * shield, refills on recast, the icon text, the experience RPC's input checks, and the rules in
 * BloodMagicShieldRules. Caster spawns a player, gives it an id and makes it the local player,
 * whose skill most assertions read. Shield adds a shield status effect with a set capacity and
 * caster, and Hit deals plain damage from an attacker. Dispose destroys spawned objects and
 * restores the local player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

/// <summary>
/// Shares the host fixture and runs one at a time with the other Host tests.
/// </summary>
[Collection("Host")]
public sealed class BloodMagicShieldTests : IDisposable
{
    private const Skills.SkillType Blood = Skills.SkillType.BloodMagic;
    private readonly List<GameObject> made = new();
    private readonly Player local = Player.m_localPlayer;
    /// <summary>
    /// The fixture is only taken to join the collection.
    /// </summary>
    public BloodMagicShieldTests(HostFixture host) { }

    public void Dispose()
    {
        foreach (var go in made) Object.DestroyImmediate(go);
        Player.m_localPlayer = local;
    }

    private T Make<T>(string name) where T : Character
    {
        // Players come from the game prefab; other characters are bare objects carrying a ZNetView
        // and the component.
        var go = name == "Player" ? Object.Instantiate(ZNetScene.instance.GetPrefab("Player")) : new GameObject(name, typeof(ZNetView), typeof(T));
        made.Add(go);
        return go.GetComponent<T>();
    }

    private Player Caster(long id)
    {
        var player = Make<Player>("Player");
        player.m_playerID = id;
        // Each caster replaces the local player, so every new one starts with an untouched skill.
        return Player.m_localPlayer = player;
    }

    private static SE_Shield Shield(Character on, Character caster, float capacity = 100f)
    {
        var se = ScriptableObject.CreateInstance<SE_Shield>();
        se.name = "SE_TestShield";
        se.m_absorbDamage = capacity;
        // Capacity grows by 2 per skill level, and a break is set to level blood magic.
        se.m_absorbDamagePerSkillLevel = 2f;
        se.m_levelUpSkillOnBreak = Blood;
        // Hits act on the running instance the status effect manager returns, so the caster is set
        // on that one.
        var running = (SE_Shield)on.GetSEMan().AddStatusEffect(se, true, 0, 0f);
        if (caster != null) running.SetAttacker(caster);
        return running;
    }

    private static void Hit(Character target, Character attacker, float damage)
    {
        var hit = new HitData { m_damage = damage };
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    private static Skills.Skill Skill(Player p) => p.GetSkills().GetSkill(Blood);

    [Fact]
    public void CasterKeepsOwnershipWhenOthersSetTheAttacker()
    {
        var caster = Caster(9101);
        var ally = Make<Player>("Player");
        ally.m_playerID = 9102;
        var troll = Make<Character>("Troll");
        troll.SetLevel(2);
        var shield = Shield(ally, caster);
        // Later attacker changes, by the ally or the troll, must not move the caster role.
        shield.SetAttacker(ally);
        shield.SetAttacker(troll);
        Hit(ally, troll, 50f);
        // A level-2 troll draining 50 lifts the caster to 14 and gives the shielded ally nothing.
        Assert.Equal(14f, Skill(caster).m_level);
        Assert.Equal(0f, Skill(ally).m_level);
    }

    [Fact]
    public void RecastRefillsBySkillAndKeepsCapacity()
    {
        var caster = Caster(9201);
        var se = Shield(caster, caster);
        // 80 of 100 is absorbed; recasting at skill level 50 keeps capacity at 100 and leaves
        // m_damage at 60.
        Hit(caster, null, 80f);
        caster.GetSEMan().AddStatusEffect(se, true, 0, 50f);
        Assert.Equal(100f, se.m_totalAbsorbDamage);
        Assert.Equal(60f, se.m_damage, 3);
    }

    [Fact]
    public void HostileDepletionSendsExperienceToTheCaster()
    {
        var troll = Make<Character>("Troll");
        var caster = Caster(9301);
        Shield(caster, caster);
        // On the caster's own shield, 50 hostile damage gives level 11 with 1.4391 accumulated.
        Hit(caster, troll, 50f);
        Assert.Equal(11f, Skill(caster).m_level);
        Assert.Equal(1.4391f, Skill(caster).m_accumulator, 3);

        var wolf = Make<Character>("Wolf");
        wolf.SetTamed(true);
        caster = Caster(9302);
        // A tamed wolf shielded by another caster sends that caster the experience.
        Shield(wolf, caster);
        Hit(wolf, troll, 50f);
        Assert.Equal(5f, Skill(caster).m_level);
        Assert.Equal(5.2451f, Skill(caster).m_accumulator, 3);

        caster = Caster(9303);
        var draugr = Make<Character>("Draugr");
        var friend = Make<Character>("Draugr");
        draugr.m_faction = friend.m_faction = Character.Faction.Undead;
        var tamed = Make<Character>("Troll");
        tamed.SetTamed(true);
        Shield(draugr, caster, 1000f);
        // Hits from a player, a tamed creature and a same-faction undead are not hostile, and a
        // shield with no caster pays nobody, so this caster stays at zero.
        foreach (var attacker in new Character[] { Make<Player>("Player"), tamed, friend }) Hit(draugr, attacker, 50f);
        var ally = Make<Player>("Player");
        Shield(ally, null);
        Hit(ally, troll, 50f);
        Assert.Equal(0f, Skill(caster).m_level);
        Assert.Equal(0f, Skill(caster).m_accumulator);
    }

    [Fact]
    public void ExperienceRpcRefusesBadValues()
    {
        var caster = Caster(9401);
        // Routed to this peer with player id, experience, biome and star arguments.
        void Send(long id, float xp, int biome, float star) => ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(),
            "evtetia.sysaro.tweaks.shield-experience", id, xp, biome, star);
        // Each call carries one bad value: an unknown player id, NaN, infinite or negative
        // experience, an out-of-range biome, or a NaN or negative star; none may change the skill.
        Send(9499, 20f, 2, 1f);
        Send(9401, float.NaN, 2, 1f);
        Send(9401, float.PositiveInfinity, 2, 1f);
        Send(9401, -5f, 2, 1f);
        Send(9401, 20f, 9, 1f);
        Send(9401, 20f, -1, 1f);
        Send(9401, 20f, 2, float.NaN);
        Send(9401, 20f, 2, -1f);
        Assert.Equal(0f, Skill(caster).m_level + Skill(caster).m_accumulator);
        Send(9401, 20f, 2, 1f);
        Assert.Equal(11f, Skill(caster).m_level);
        // After death, further messages are ignored.
        caster.OnDeath();
        var after = Skill(caster).m_level + Skill(caster).m_accumulator;
        Send(9401, 20f, 2, 1f);
        Assert.Equal(after, Skill(caster).m_level + Skill(caster).m_accumulator);
    }

    [Fact]
    public void BreakGivesNoExperienceAndKeepsTheSkill()
    {
        var caster = Caster(9501);
        var se = Shield(caster, caster);
        // Absorbing the full 100 breaks the shield and the next frame removes it; the break earns
        // nothing even though the break skill stays set.
        Hit(caster, null, 100f);
        EngineLoop.Frame();
        Assert.DoesNotContain(se, caster.GetSEMan().GetStatusEffects());
        Assert.Equal(Blood, se.m_levelUpSkillOnBreak);
        Assert.Equal(0f, Skill(caster).m_level + Skill(caster).m_accumulator);
    }

    [Fact]
    public void IconShowsWhatIsLeft()
    {
        var caster = Caster(9601);
        var se = Shield(caster, caster);
        Hit(caster, null, 60f);
        // 60 of 100 used leaves 40%; a time to live adds the seconds after a dot.
        Assert.Equal("40%", se.GetIconText());
        se.m_ttl = 30f;
        Assert.Equal("40% · 30", se.GetIconText());
        se.m_ttl = 0f;
        // With only 0.1 left it still reads 1%; with no break skill the icon text is empty.
        Hit(caster, null, 39.9f);
        Assert.Equal("1%", se.GetIconText());
        se.m_levelUpSkillOnBreak = Skills.SkillType.None;
        Assert.Equal("", se.GetIconText());
    }

    [Fact]
    public void RulesHandleEdgeCases()
    {
        // NaN inputs give 0; 80 of 100 with the third argument 50 gives 0.2; more than capacity
        // gives 0.
        Assert.Equal(0f, BloodMagicShieldRules.DepletedFraction(float.NaN, 0f, 50f));
        Assert.Equal(0f, BloodMagicShieldRules.DepletedFraction(100f, 0f, float.NaN));
        Assert.Equal(0.2f, BloodMagicShieldRules.DepletedFraction(100f, 80f, 50f), 5);
        Assert.Equal(0f, BloodMagicShieldRules.DepletedFraction(100f, 120f, 50f));

        Assert.Equal(90f, BloodMagicShieldRules.ReplenishedDamage(100f, 100f, -50f, 10f, 30f), 3);
        Assert.Equal(70f, BloodMagicShieldRules.ReplenishedDamage(100f, 100f, 150f, 10f, 30f), 3);
        Assert.Equal(0f, BloodMagicShieldRules.ReplenishedDamage(200f, 30f, 50f, 10f, 30f));

        // 60.5 used of 100 rounds to 40 left; overuse clamps to 0, negative use to 100, and zero
        // capacity gives 0.
        Assert.Equal(40, BloodMagicShieldRules.RemainingPercent(100f, 60.5f));
        Assert.Equal(0, BloodMagicShieldRules.RemainingPercent(100f, 150f));
        Assert.Equal(100, BloodMagicShieldRules.RemainingPercent(100f, -20f));
        Assert.Equal(0, BloodMagicShieldRules.RemainingPercent(0f, 0f));

        var skill = new Skills.Skill(new Skills.SkillDef { m_skill = Blood });
        // With a raise cost of 2 below level 1 and 1 above, 6 points end at level 2 with 0.586
        // kept; a raise that misses the next level returns false but still adds to the
        // accumulator.
        Assert.True(BloodMagicShieldRules.RaiseWithOverflow(skill, 6f, p => p < 1f ? 2f : 1f));
        Assert.Equal(2f, skill.m_level);
        Assert.Equal(0.586f, skill.m_accumulator, 3);
        Assert.False(BloodMagicShieldRules.RaiseWithOverflow(skill, 1f, p => p > 2.1f ? 2f : 1f));
        Assert.Equal(1.586f, skill.m_accumulator, 3);
        // NaN, zero and infinite amounts are refused and change nothing.
        foreach (var bad in new[] { float.NaN, 0f, float.PositiveInfinity })
            Assert.False(BloodMagicShieldRules.RaiseWithOverflow(skill, bad, _ => 1f));
        Assert.Equal(2f, skill.m_level);
        skill.m_level = 99f;
        // At 99 a huge amount stops at the cap of 100 with nothing accumulated, and further raises
        // return false.
        Assert.True(BloodMagicShieldRules.RaiseWithOverflow(skill, 1e6f, _ => 1f));
        Assert.Equal(100f, skill.m_level);
        Assert.Equal(0f, skill.m_accumulator);
        Assert.False(BloodMagicShieldRules.RaiseWithOverflow(skill, 10f, _ => 1f));
    }
}
