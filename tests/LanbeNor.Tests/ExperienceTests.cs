/*
 * Checks that skill gains are scaled by a combat or non-combat multiplier and by the struck
 * target, through melee swings, area hits, blocks, projectiles, archery targets and a tamed
 * follower's hits, and tests the ExperienceRules and ExperienceScope helpers directly. Each gain
 * test runs inside AsLocal, which swaps in a fresh local player and a tiny global gain rate. Gain
 * is measured through Gained, which divides the accumulator change by that rate, so the assertions
 * read in raise units. Creatures are built at Far and tracked in made so Dispose removes them,
 * while Swing removes its own target after each swing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using S = Skills.SkillType;

namespace LanbeNor.Tests;

/// <summary>
/// Shares the host collection, and parallelization is turned off for the assembly, so these tests
/// run one at a time and can swap static game state such as the local player and the gain rate.
/// </summary>
[Collection("Host")]
public sealed class ExperienceTests : IDisposable
{
    /// <summary>
    /// Gained divides by this same value, so a raise of 1 scaled by 2 moves the accumulator by
    /// 0.002 and is reported as 2.
    /// </summary>
    internal const float Rate = 0.001f;
    /// <summary>
    /// Players and creatures all stand at this spot, so the player's swings and area hits can find
    /// the creatures made here.
    /// </summary>
    internal static readonly Vector3 Far = new(-6000f, 0f, 6100f);
    /// <summary>
    /// Every GameObject passed through Made, destroyed after each test in Dispose.
    /// </summary>
    private readonly List<GameObject> made = new();
    public ExperienceTests(HostFixture host) { }

    public void Dispose() { foreach (var go in made) UnityEngine.Object.DestroyImmediate(go); }

    // Runs act with a fresh local player at a slow gain rate.
    internal static void AsLocal(Action<Player> act)
    {
        // Saves both statics so the finally block can put them back even when act fails an
        // assertion.
        var (previous, rate) = (Player.m_localPlayer, Game.m_skillGainRate);
        var player = NewPlayer();
        Player.m_localPlayer = player;
        Game.m_skillGainRate = Rate;
        try { act(player); }
        finally
        {
            Game.m_skillGainRate = rate;
            UnityEngine.Object.DestroyImmediate(player.gameObject);
            Player.m_localPlayer = previous;
        }
    }

    internal static Player NewPlayer()
    {
        // Clones the Player prefab registered in the host's ZNetScene rather than building a bare
        // component.
        var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
        player.transform.position = Far;
        return player;
    }

    // Gain of the skill during act, in unscaled raise units.
    internal static float Gained(Player player, S type, Action act)
    {
        // Keeps the skill object itself so its accumulator can be read again after act.
        var skill = player.GetSkills().GetSkill(type);
        float before = skill.m_accumulator;
        act();
        return (skill.m_accumulator - before) / Rate;
    }

    private T Made<T>(T component) where T : Component { made.Add(component.gameObject); component.transform.position = Far; return component; }

    private Humanoid Creature(string name, int level = 1, Character.Faction faction = Character.Faction.ForestMonsters)
    {
        // Adds ZNetView, Tameable and MonsterAI next to the Humanoid so that level, taming, owner
        // skill and following can be set on the creature.
        var creature = Made(new GameObject(name, typeof(ZNetView), typeof(Tameable), typeof(MonsterAI), typeof(Humanoid)).GetComponent<Humanoid>());
        creature.SetLevel(level);
        creature.m_faction = faction;
        return creature;
    }

    private static float Swing(Character target)
    {
        float gain = 0;
        AsLocal(player =>
        {
            var sword = new ItemDrop.ItemData { m_shared = { m_skillType = S.Swords, m_damages = 1f } };
            // Runs DoMeleeAttack on a fresh Attack holding a one-damage sword, so the measured
            // gain comes from a single swing.
            gain = Gained(player, S.Swords, new Attack { m_character = player, m_weapon = sword }.DoMeleeAttack);
        });
        // Removes the target so that later swings at Far don't hit it as well.
        UnityEngine.Object.DestroyImmediate(target.gameObject);
        return gain;
    }

    [Fact]
    public void LocalPlayerSkillGainsUseCombatAndNonCombatMultipliers()
    {
        var config = Plugin.ExperienceConfig;
        var (nonCombat, enabled) = (config.NonCombatXpMultiplier.Value, config.Enabled.Value);
        config.NonCombatXpMultiplier.Value = 3f;
        try
        {
            AsLocal(player =>
            {
                var skills = player.GetSkills();
                // Swords is a combat skill and one raise yields 2, while WoodCutting takes the
                // non-combat multiplier of 3 set above.
                Assert.Equal(2f, Gained(player, S.Swords, () => skills.RaiseSkill(S.Swords, 1f)), 3);
                Assert.Equal(3f, Gained(player, S.WoodCutting, () => skills.RaiseSkill(S.WoodCutting, 1f)), 3);
                // With the feature off the same raise is left unscaled and yields 1.
                config.Enabled.Value = false;
                Assert.Equal(1f, Gained(player, S.Swords, () => skills.RaiseSkill(S.Swords, 1f)), 3);
            });
        }
        finally { config.NonCombatXpMultiplier.Value = nonCombat; config.Enabled.Value = enabled; }
    }

    [Fact]
    public void MeleeSwingScalesByTargetStarsBiomeAndKind()
    {
        // A three-star Troll gives 18 units per swing, nine times the 2 of a Chicken. A training
        // dummy gives 0.4, and taming the same Troll drops it to 2.
        Assert.Equal(18f, Swing(Creature("Troll", 3)), 2);
        Assert.Equal(0.4f, Swing(Creature("Dummy", 1, Character.Faction.TrainingDummy)), 3);
        var tamed = Creature("Troll", 3);
        tamed.SetTamed(true);
        Assert.Equal(2f, Swing(tamed), 3);
        Assert.Equal(2f, Swing(Creature("Chicken")), 3);
    }

    [Fact]
    public void AreaSwingRaisesOnceWithTheStrongestTarget()
    {
        var boar = Creature("Boar");
        // These creatures are not kept in variables, but Made still tracks them for Dispose.
        Creature("Greydwarf");
        Creature("Troll", 3);
        AsLocal(player =>
        {
            Aoe Area()
            {
                var aoe = Made(new GameObject("aoe", typeof(Aoe)).GetComponent<Aoe>());
                (aoe.m_owner, aoe.m_skill, aoe.m_damage) = (player, S.Clubs, 1f);
                return aoe;
            }
            // One CheckHits over Boar, Greydwarf and a three-star Troll yields 18, the same as a
            // single Troll swing and not a sum. A direct OnHit on the Boar alone gives 4.
            Assert.Equal(18f, Gained(player, S.Clubs, () => Area().CheckHits()), 2);
            Assert.Equal(4f, Gained(player, S.Clubs, () => Area().OnHit(boar)), 2);
        });
    }

    [Fact]
    public void BlocksProjectilesAndArcheryTargetsScaleTheirSkill()
    {
        var troll = Creature("Troll", 3);
        AsLocal(player =>
        {
            var arrow = Made(new GameObject("arrow", typeof(Projectile)).GetComponent<Projectile>());
            arrow.m_owner = player;
            arrow.m_skill = S.Bows;
            arrow.m_damage = 1f;
            var butt = Made(new GameObject("ArcheryTarget", typeof(ArcheryTarget)).GetComponent<ArcheryTarget>());
            // Blocking a Troll's hit and an arrow striking it both scale like a melee swing, at
            // 18. An arrow in an archery target gives 0.4, the same value as the training dummy.
            Assert.Equal(18f, Gained(player, S.Blocking, () => player.BlockAttack(new HitData { m_damage = 1f }, troll)), 2);
            Assert.Equal(18f, Gained(player, S.Bows, () => arrow.OnHit(troll)), 2);
            Assert.Equal(0.4f, Gained(player, S.Bows, () => butt.OnProjectileHit(player, arrow)), 3);
        });
    }

    [Fact]
    public void TamedFollowerHitRaisesOwnerSkillAgainstOwnerLevel()
    {
        Creature("Troll", 3);
        var wolf = Creature("Wolf");
        wolf.transform.position = Far + new Vector3(1f, 0f, 0f);
        wolf.SetTamed(true);
        wolf.GetComponent<Tameable>().m_levelUpOwnerSkill = S.Swords;
        AsLocal(player =>
        {
            // Only the wolf stands next to Far, with the player 20 units off, so any Swords gain
            // must come through the wolf that follows its owner.
            player.transform.position = Far + new Vector3(20f, 0f, 0f);
            wolf.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
            player.GetSkills().GetSkill(S.Swords).m_level = 10f;
            // 2 x 3 (two stars) x (1 + 2 - 0.8 at level 10)
            Assert.Equal(13.2f, Gained(player, S.Swords, new Attack { m_character = wolf }.DoMeleeAttack), 2);
        });
    }

    [Fact]
    public void ExperienceRulesClassifyAndScale()
    {
        Assert.True(ExperienceRules.IsCombatSkill(S.Swords) && ExperienceRules.IsCombatSkill(S.Unarmed) && ExperienceRules.IsCombatSkill(S.Crossbows));
        Assert.False(ExperienceRules.IsCombatSkill(S.None) || ExperienceRules.IsCombatSkill(S.Pickaxes) || ExperienceRules.IsCombatSkill(S.Jump));
        // The biome indices are Meadows 1, DeepNorth 8 and Ocean 0. BiomeMultiplier gives 2 at
        // index 5 with 50, and falls back to 1 at 75 or at index 0.
        Assert.Equal(1, ExperienceRules.BiomeIndex(Heightmap.Biome.Meadows));
        Assert.Equal(8, ExperienceRules.BiomeIndex(Heightmap.Biome.DeepNorth));
        Assert.Equal(0, ExperienceRules.BiomeIndex(Heightmap.Biome.Ocean));
        Assert.Equal(2f, ExperienceRules.BiomeMultiplier(5, 50f), 4);
        Assert.Equal(1f, ExperienceRules.BiomeMultiplier(5, 75f), 4);
        Assert.Equal(1f, ExperienceRules.BiomeMultiplier(0, 0f), 4);
        Assert.Equal(2.25f, ExperienceRules.Multiplier(1.5f, 2, 0.25f), 4);
        // A level-0 Troll gets a target multiplier of exactly 1.
        Assert.Equal(1f, Plugin.ExperienceConfig.GetTarget(Creature("Troll", 0)).Multiplier, 4);
    }

    [Fact]
    public void ExperienceScopeNestsDefersOnceAndKeepsStrongestTarget()
    {
        // Bare objects serve only as identity keys for the actor, an unrelated actor and a batch.
        object actor = new(), other = new(), batch = new();
        var previous = ExperienceScope.Current;
        // Scopes nest. Enter makes the new scope Current, and Restore returns Current to the scope
        // below it.
        var outer = ExperienceScope.Enter(actor, 1, batch);
        var inner = ExperienceScope.Enter(other, 2);
        try
        {
            Assert.Same(inner, ExperienceScope.Current);
            inner.Restore();
            Assert.Same(outer, ExperienceScope.Current);
            // TryDefer accepts only the outer scope's own actor and batch, and only once. The 0.5
            // is held, the later 0.7 is refused, and TakeDeferred hands the 0.5 back once and then
            // returns null.
            Assert.False(outer.TryDefer(other, 1, 1f, batch));
            Assert.False(outer.TryDefer(actor, 1, 1f, new object()));
            Assert.True(outer.TryDefer(actor, 1, 0.5f, batch));
            Assert.False(outer.TryDefer(actor, 1, 0.7f, batch));
            Assert.Equal(0.5f, outer.TakeDeferred().Factor);
            Assert.Null(outer.TakeDeferred());
            // After these observations the actor scales to 4, while other stays at 1 despite being
            // observed with 9.
            outer.Observe(actor, 2f, 1);
            outer.Observe(actor, 1.5f, 1);
            outer.Observe(other, 9f, 1);
            outer.Observe(actor, 1.2f, 0);
            Assert.Equal(4f, outer.Scale(actor, 1f, 0f), 4);
            Assert.Equal(1f, outer.Scale(other, 1f, 0f), 4);
        }
        finally { outer.Restore(); }
        // Restoring outer in the finally block must leave Current as it was before the test, even
        // when an assertion fails.
        Assert.Same(previous, ExperienceScope.Current);
    }
}
