/*
 * Tests world rules on the game host. Some bosses spawn with a health multiplier stored on their
 * ZDO, and night spawns that need a boss key are limited to certain biomes. Jotun enemies get a
 * higher mold drop chance, and a server removes saved Sysaro_Bellows objects together with their
 * chunk entries. Each test builds its own GameObjects, ZDOs or save streams and changes Plugin
 * config values only inside try. The finally blocks restore those values and destroy the created
 * objects, because the Host collection shares one game state.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

[Collection("Host")]
public sealed class WorldTests
{
    /// <summary>
    /// ZDO values are read and written by key hash, so the multiplier key is hashed once here.
    /// </summary>
    private static readonly int MultiplierKey = "evtetia.sysaro.tweaks.boss-health-multiplier".GetStableHashCode();
    private readonly HostFixture host;
    public WorldTests(HostFixture host) => this.host = host;

    private static Character Boss(string name, ZDO saved = null)
    {
        var go = new GameObject(name);
        // The object stays inactive until the boss fields and ZNetView.m_initZDO are set, because
        // Unity runs Awake only on activation, so the components see the given ZDO.
        go.SetActive(false);
        var boss = go.AddComponent<ZNetView>().gameObject.AddComponent<Character>();
        (boss.m_boss, boss.m_health, ZNetView.m_initZDO) = (true, 1000, saved);
        go.SetActive(true);
        return boss;
    }

    private static ZDO Zdo(Character boss) => boss.GetComponent<ZNetView>().GetZDO();

    // Saved as max health 1000, health 600, and the multiplier unless it is 1.
    private static ZDO Old(ZDO zdo, float multiplier)
    {
        zdo.Set(ZDOVars.s_maxHealth, 1000f);
        zdo.Set(ZDOVars.s_health, 600f);
        // For a multiplier of 1 the key stays absent.
        if (multiplier != 1) zdo.Set(MultiplierKey, multiplier);
        return zdo;
    }

    [Fact]
    public void FreshLateBossesSpawnWithTheMultiplier()
    {
        // Only SeekerQueen and FrozenKing_p2 are expected to get multiplier 2 and max health 2000;
        // GoblinKing keeps 1 and 1000.
        var bosses = new[] { "SeekerQueen", "FrozenKing_p2", "GoblinKing" }.Select(name => Boss(name)).ToList();
        try
        {
            Assert.Equal(new[] { 2f, 2f, 1f }, bosses.Select(boss => Zdo(boss).GetFloat(MultiplierKey)));
            Assert.Equal(new[] { 2000f, 2000f, 1000f }, bosses.Select(boss => boss.GetMaxHealth()));
            // Once another session owns the ZDO, raising the configured multiplier to 3 must leave
            // the spawned boss's base health at 2000.
            Zdo(bosses[0]).SetOwner(ZDOMan.GetSessionID() + 99);
            Plugin.BossHealthConfig.BossHealthMultiplier.Value = 3;
            Assert.Equal(2000, bosses[0].GetMaxHealthBase());
        }
        finally { Plugin.BossHealthConfig.BossHealthMultiplier.Value = 2; bosses.ForEach(boss => Object.DestroyImmediate(boss.gameObject)); }
    }

    [Fact]
    public void SavedBossesKeepOrLoseTheirBonus()
    {
        // SeekerQueen saved without a multiplier keeps 1 and 1000 health; GoblinKing saved with 2
        // is set back to 1, which halves max health from 1000 to 500 and health from 600 to 300,
        // and m_lastHealth follows.
        var old = Boss("SeekerQueen", Old(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0), 1));
        var goblin = Boss("GoblinKing", Old(ZDOMan.instance.CreateNewZDO(Vector3.zero, 0), 2));
        var later = Boss("Bonemass");
        try
        {
            Assert.Equal((1f, 1000f), (Zdo(old).GetFloat(MultiplierKey), old.GetMaxHealth()));
            Assert.Equal((1f, 500f, 300f), (Zdo(goblin).GetFloat(MultiplierKey), goblin.GetMaxHealth(), goblin.GetHealth()));
            // Harmony's Traverse reads the field by name.
            float LastHealth(Character boss) => Traverse.Create(boss).Field<float>("m_lastHealth").Value;
            Assert.Equal(300f, LastHealth(goblin));
            // Bonemass spawns fresh, then its ZDO is overwritten with the saved values and
            // multiplier 2, and the getters then return 500 and 300 in the same way.
            Old(Zdo(later), 2);
            Assert.Equal((500f, 300f, 300f), (later.GetMaxHealth(), later.GetHealth(), LastHealth(later)));
            Assert.True(BossHealthRules.ReceivesBonus(6, "SeekerQueen") && BossHealthRules.ReceivesBonus(0, "FrozenKing"));
            Assert.False(BossHealthRules.ReceivesBonus(5, "GoblinKing") || BossHealthRules.ReceivesBonus(0, "FrozenKing_p3"));
        }
        finally { foreach (var boss in new[] { old, goblin, later }) Object.DestroyImmediate(boss.gameObject); }
    }

    [Fact]
    public void BossKeyedNightInvadersOnlySpawnInTheirHomeBiome()
    {
        // Every row needs defeated_gdking, and only Wolf may spawn by day.
        SpawnSystem.SpawnData Row(string prefab, Biome biome) =>
            new() { m_prefab = new GameObject(prefab), m_biome = biome, m_requiredGlobalKey = "defeated_gdking", m_spawnAtDay = prefab == "Wolf" };
        var rows = new List<SpawnSystem.SpawnData> {
            Row("Greydwarf", Biome.Meadows | Biome.BlackForest | Biome.Plains), Row("Draugr", Biome.Swamp | Biome.Plains),
            Row("Goblin", Biome.Meadows), Row("Wolf", Biome.Plains) };
        // A copy of the row objects, compared with rows later to show that the spawn pass neither
        // swapped nor dropped any.
        var live = rows.ToArray();
        var system = new GameObject("_SpawnSystem").AddComponent<SpawnSystem>();
        var night = SpawnSystem.s_night;
        // Add reports whether the key was new, so finally removes it only if this test added it.
        var addedKey = ZoneSystem.instance.m_globalKeys.Add("defeated_gdking");
        // Sets the local biome and runs one spawn pass. It then destroys the top-level clones of
        // the test prefabs and returns their names sorted and joined with commas, so each call
        // starts with none present.
        string Spawn(Biome biome, bool events = false)
        {
            system.m_localBiome = biome;
            system.UpdateSpawnList(rows, ZNet.instance.GetTime(), events);
            var spawned = Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && live.Any(row => t.name == row.m_prefab.name + "(Clone)")).ToList();
            spawned.ForEach(t => Object.DestroyImmediate(t.gameObject));
            return string.Join(",", spawned.Select(t => t.name.Replace("(Clone)", "")).Order());
        }
        try
        {
            SpawnSystem.s_night = true;
            // At night with the key set, BlackForest spawns only Greydwarf, Plains only Wolf,
            // Swamp only Draugr and Meadows nothing, although Greydwarf and Draugr also list
            // Plains and Greydwarf and Goblin list Meadows.
            Assert.Equal(new[] { "Greydwarf", "Wolf", "Draugr", "" }, new[] { Biome.BlackForest, Biome.Plains, Biome.Swamp, Biome.Meadows }.Select(b => Spawn(b)));
            // With events on, the Plains limit no longer applies and all three spawn.
            Assert.Equal("Draugr,Greydwarf,Wolf", Spawn(Biome.Plains, events: true));
            // The spawn data itself is left unchanged: the same row objects, Goblin still enabled,
            // and Greydwarf's biomes as they were.
            Assert.Equal(live, rows);
            Assert.True(rows[2].m_enabled && rows[0].m_biome == (Biome.Meadows | Biome.BlackForest | Biome.Plains));
            // With the option off, Plains spawns all three again without events.
            Plugin.NightSpawnConfig.DisableBossNightInvaders.Value = false;
            Assert.Equal("Draugr,Greydwarf,Wolf", Spawn(Biome.Plains));
        }
        finally
        {
            (Plugin.NightSpawnConfig.DisableBossNightInvaders.Value, SpawnSystem.s_night) = (true, night);
            if (addedKey) ZoneSystem.instance.m_globalKeys.Remove("defeated_gdking");
            foreach (var go in live.Select(row => row.m_prefab).Append(system.gameObject)) Object.DestroyImmediate(go);
        }
    }

    [Fact]
    public void NightSpawnRules()
    {
        // The defaults are a boss key and night-only spawning, and RestrictBiomes starts from
        // Biome.All so any narrowing is visible.
        Biome R(string prefab, string key = "defeated_bonemass", bool day = false, bool night = true) =>
            LanbeNor.NightSpawnRules.RestrictBiomes(Biome.All, prefab, key, day, night);
        // Skeleton is narrowed to BlackForest and Swamp, and Tick to Mistlands.
        Assert.Equal((Biome.BlackForest | Biome.Swamp, Biome.Mistlands), (R("Skeleton"), R("Tick")));
        // Day spawning, no night spawning, a null key, another key, or a prefab with no rule each
        // leave the biomes at Biome.All.
        Assert.All(new[] { R("Draugr", day: true), R("Draugr", night: false), R("Draugr", null), R("Draugr", "killed_x"), R("Wolf") },
            biome => Assert.Equal(Biome.All, biome));
    }

    [Fact]
    public void JotunsDropMoldsAtFiveTimesTheirChance()
    {
        var (mold, coins) = (new GameObject("MoldJotun"), new GameObject("Coins"));
        CharacterDrop Dropper(string name)
        {
            var drop = new GameObject(name).AddComponent<CharacterDrop>();
            drop.m_drops.AddRange(new CharacterDrop.Drop[] { new() { m_prefab = mold, m_chance = 0.2f }, new() { m_prefab = coins, m_chance = 0.2f } });
            return drop;
        }
        var (witch, troll) = (Dropper("JotunWitch(Clone)"), Dropper("Troll(Clone)"));
        int Count(CharacterDrop drop, GameObject item)
        {
            // Reseeding Unity's Random before each count repeats the same 50 rolls, so the
            // expected ranges stay stable.
            Random.InitState(7);
            return Enumerable.Range(0, 50).Count(_ => drop.GenerateDropList().Any(pair => pair.Key == item));
        }
        try
        {
            // 0.2 times the configured 5 is 1.0, so the witch drops mold every time, while coins
            // and the troll keep 0.2.
            Assert.Equal(50, Count(witch, mold));
            Assert.InRange(Count(witch, coins), 1, 30);
            Assert.InRange(Count(troll, mold), 1, 30);
            // At multiplier 1 the witch's mold chance falls back to 0.2.
            Plugin.JotunMoldConfig.DropChanceMultiplier.Value = 1;
            Assert.InRange(Count(witch, mold), 1, 30);
        }
        finally { Plugin.JotunMoldConfig.DropChanceMultiplier.Value = 5; foreach (var go in new[] { mold, coins, witch.gameObject, troll.gameObject }) Object.DestroyImmediate(go); }
    }

    [Fact]
    public void JotunMoldRulesCapAndLimit()
    {
        float Chance(string enemy, string item, float chance) => JotunMoldRules.Chance(enemy, item, chance, 5);
        // With multiplier 5, 0.3 gives 1.5 capped at 1, -0.1 gives 0, and 0.05 gives 0.25; coins
        // and enemies that are not Jotun keep 0.2.
        Assert.Equal((1f, 0f, 0.25f), (Chance("JotunWarrior", "MoldX", 0.3f), Chance("JotunWarriorDualWield", "MoldX", -0.1f), Chance("JotunWitch", "MoldX", 0.05f)));
        Assert.Equal((0.2f, 0.2f), (Chance("JotunWitch", "Coins", 0.2f), Chance("Troll", "MoldX", 0.2f)));
    }

    // A save in the game's chunk layout, one chunk per object (id, zone x, prefab, persistent), at zone y 1000.
    private static BinaryReader Save(params (uint id, int zone, string prefab, bool persistent)[] objects)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // Writes the object count, then for each object the zone x, zone y 1000, the values 0 and
        // 1, owner 4242, the id, and the saved ZDO bytes after their length.
        writer.Write(objects.Length);
        foreach (var o in objects)
        {
            // x = zone*64 and z = 64000 place each object in zone (zone, 1000) at 64 units per
            // zone, matching the values written below.
            var zdo = new ZDO(new ZDOID(4242, o.id), new Vector3(o.zone * 64, 0, 64000)) { Persistent = o.persistent };
            zdo.SetPrefab(o.prefab.GetStableHashCode());
            zdo.SetOwner(4242);
            var pkg = new ZPackage();
            zdo.Save(pkg);
            writer.Write(o.zone); writer.Write(1000); writer.Write((byte)0); writer.Write(1);
            writer.Write(4242L); writer.Write(o.id); writer.Write(pkg.Size()); writer.Write(pkg.GetArray());
        }
        // Rewinds the stream so Load reads from the first byte.
        stream.Position = 0;
        return new BinaryReader(stream);
    }

    [Fact]
    public void ServerRemovesSavedBellowsAndTheirChunks()
    {
        var prefab = Assert.Single(ZNetScene.instance.m_prefabs, p => p.name == "Sysaro_Bellows");
        // The registered prefab has a ZNetView but no renderer and no collider.
        Assert.True(prefab.GetComponent<ZNetView>() != null && prefab.GetComponent<MeshRenderer>() == null && prefab.GetComponent<Collider>() == null);
        var manager = ZDOMan.instance;
        var chunks = manager.m_chunkSaveMapping.Chunks;
        // Entries 0, 2 and 4 match zones 1000, 1002 and 1004 at y 1000; entries 1 and 3 are placed
        // in the mapping before loading.
        var ours = new ZoneSystem.ChunkIndex[] { new(1000, 1000, 0), new(500, 500, 1), new(1002, 1000, 0), new(501, 500, 1), new(1004, 1000, 0) };
        chunks[ours[1]] = new();
        chunks[ours[3]] = new();
        bool Has(uint id) => manager.m_objectsByID.ContainsKey(new ZDOID(4242, id));
        var mark = host.Mark();
        try
        {
            // Objects 1 and 4 are bellows; 2, 3 (not persistent) and 5 are other prefabs, which
            // must stay.
            manager.Load(Save((1, 1000, "Sysaro_Bellows", true), (2, 1000, "portal_wood", true), (3, 1000, "Rock", false),
                (4, 1002, "Sysaro_Bellows", true), (5, 1002, "wood_wall", true)), 0);
            // Both bellows are gone with no destroy messages queued, the entries for zones 1000
            // and 1002 are removed, and the two seeded entries remain.
            Assert.Equal(new[] { false, true, true, false, true }, new uint[] { 1, 2, 3, 4, 5 }.Select(Has));
            Assert.Empty(manager.m_destroySendList);
            Assert.Equal(new[] { false, false, true, true }, ours.Take(4).Select(chunks.ContainsKey));
            Assert.Contains("Info: Removed 2 retired stomping bellows without refunds.", host.LogSince(mark));
            // While not a server, loaded bellows stay; once it is a server again, PrepareSave
            // removes bellows 6 and its chunk entry and logs a count of 1.
            ZNet.instance.m_isServer = false;
            manager.LoadChunks(Save((6, 1004, "Sysaro_Bellows", true)));
            Assert.True(Has(6) && chunks.ContainsKey(ours[4]));
            ZNet.instance.m_isServer = true;
            manager.PrepareSave();
            Assert.False(Has(6) || chunks.ContainsKey(ours[4]));
            Assert.Contains("Info: Removed 1 retired stomping bellows without refunds.", host.LogSince(mark));
        }
        finally { ZNet.instance.m_isServer = true; foreach (var chunk in ours) chunks.Remove(chunk); for (uint id = 1; id <= 6; id++) manager.m_objectsByID.Remove(new ZDOID(4242, id)); }
    }
}
