/*
 * Tests the inventory audit from end to end. The client reports its inventory to the server on
 * join, on checkpoints and on logout, the server keeps one snapshot per world, platform ID and
 * character, and the next join logs any difference from that baseline. The end-to-end tests run
 * inside Play, which connects a fresh loopback client and server, adds the given items to the
 * local player and undoes all of it afterwards. Join loads the profile into the local player and
 * advances one frame so the report gets handled, and Read then fetches what the server stored. The
 * other tests call the snapshot, diff, store, session and report-parsing pieces directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;
using K = LanbeNor.InventoryAuditReportKind;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

[Collection("Host")]
public sealed class InventoryAuditTests
{
    const long World = 1234567890L;
    static readonly DateTime Then = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    static PlayerProfile ragnar;
    readonly HostFixture host;
    readonly InventoryAuditStore store;
    /// <summary>
    /// Points at the folder the plugin writes to under the host's save path, so Read sees the
    /// server's snapshots.
    /// </summary>
    public InventoryAuditTests(HostFixture host) => (this.host, store) = (host, new(Path.Combine(host.SaveDataPath, "LanbeNor", "inventory-audit")));

    static InventoryAuditItem I(string name, int count, int quality = 1) => new(name, quality, count);
    static InventoryAuditSnapshot S(bool clean, params InventoryAuditItem[] items) => new(items, clean, Then);
    /// <summary>
    /// Each carried item gets its own new GameObject, named after the item, as its drop prefab.
    /// Play destroys these afterwards.
    /// </summary>
    static void Carry(InventoryAuditItem i) => Player.m_localPlayer.GetInventory().AddItem(
        new ItemDrop.ItemData { m_dropPrefab = new GameObject(i.Item), m_quality = i.Quality, m_stack = i.Count });
    InventoryAuditSnapshot Read(string id) => store.Read(World, id, 42);
    static void Join() { ragnar.LoadPlayerData(Player.m_localPlayer); EngineLoop.Frame(); }
    /// <summary>
    /// Builds the exact warning line expected when a join differs from the stored baseline for
    /// character 42.
    /// </summary>
    static string Changed(string id, string previous, string diff) => "Warning: Inventory changed while away: character \"Ragnar\" "
        + $"(platform \"{id}\", character ID 42); previous snapshot {previous}; {diff}";

    // Ragnar (id 42) on a fresh client/server pair, carrying the items; all restored after.
    static void Play(string hostName, Action<ZNet> body, params InventoryAuditItem[] carried)
    {
        // The host name doubles as the platform ID, and Read and Changed use the same string.
        var (client, server) = ZNet.CreateLoopbackPair(hostName);
        // Remembers the inventory length and a copy of the custom data so that the finally block
        // can trim back to them.
        var (net, items) = (ZNet.instance, Player.m_localPlayer.GetInventory().GetAllItems());
        var (count, data) = (items.Count, new Dictionary<string, string>(Player.m_localPlayer.m_customData));
        ragnar = new PlayerProfile("ragnar") { m_playerName = "Ragnar", m_playerID = 42 };
        try
        {
            // The client side becomes ZNet.instance so the local player's reports go out through
            // it, and body gets the server side.
            ZNet.instance = client;
            foreach (var item in carried) Carry(item);
            body(server);
        }
        finally
        {
            // Only the items beyond the original count were added here. Their prefabs are
            // destroyed and their rows removed.
            foreach (var item in items.Skip(count)) Object.DestroyImmediate(item.m_dropPrefab);
            items.RemoveRange(count, items.Count - count);
            (Player.m_localPlayer.m_customData, ZNet.instance) = (data, net);
            foreach (var side in new[] { client, server }) Object.DestroyImmediate(side.gameObject);
        }
    }

    [Fact]
    public void JoinStoresTheFirstSnapshotWithoutLogging()
    {
        var mark = host.Mark();
        // Both joins carry the same items. The stored snapshot is non-clean, with stacks sorted by
        // name, and neither join logs anything about the inventory.
        for (var n = 0; n < 2; n++) Play("join", _ => Join(), I("Wood", 40), I("SwordBronze", 1, 2));
        Assert.Equal([I("SwordBronze", 1, 2), I("Wood", 40)], Read("join") is { Clean: false } s ? s.Items : null);
        Assert.DoesNotContain(host.LogSince(mark), line => line.Contains("Inventory"));
    }

    [Fact]
    public void JoinLogsChangesSinceACleanLogout()
    {
        // Seeds a clean-logout baseline of 40 Wood. Joining with 20 + 30 Wood and a sword then
        // reports +10 Wood and +1 sword.
        store.Write(World, "away", 42, S(true, I("Wood", 40)));
        var mark = host.Mark();
        Play("away", _ => Join(), I("Wood", 20), I("Wood", 30), I("SwordBronze", 1, 2));
        Assert.Contains(Changed("away", "clean logout at 2024-05-01T12:00:00.0000000Z",
            "+1 \"SwordBronze\" (quality 2), +10 \"Wood\" (quality 1)"), host.LogSince(mark));
    }

    [Fact]
    public void CheckpointsEveryFiveSecondsBecomeAStaleBaseline()
    {
        Play("cp", _ =>
        {
            Join();
            Carry(I("Stone", 5));
            // Each frame lasts 0.5 s. At 4.5 s after Join only the Wood from the join is stored,
            // and at 6 s the Stone shows, so checkpoints fall every 5 s. The Flint carried after
            // that appears only at 10.5 s, from the 10 s checkpoint.
            EngineLoop.Frames(9, 0.5f);
            Assert.Single(Read("cp").Items);
            EngineLoop.Frames(3, 0.5f);
            Assert.Equal(2, Read("cp").Items.Count);
            Carry(I("Flint", 1));
            EngineLoop.Frames(7, 0.5f);
            Assert.Equal(2, Read("cp").Items.Count);
            EngineLoop.Frames(2, 0.5f);
            Assert.Equal(3, Read("cp").Items.Count);
        }, I("Wood", 40));
        // Play ends without a logout, so the last checkpoint stays the baseline and the next join
        // labels it potentially stale at its capture time.
        var at = Read("cp").CapturedUtc.ToString("o");
        var mark = host.Mark();
        // Flint is no longer carried and Wood rose from 40 to 50, which gives -1 Flint and +10
        // Wood.
        Play("cp", _ => Join(), I("Wood", 50), I("Stone", 5));
        Assert.Contains(Changed("cp", "potentially stale at " + at, "-1 \"Flint\" (quality 1), +10 \"Wood\" (quality 1)"), host.LogSince(mark));
    }

    [Fact]
    public void LogoutSendsTheSavedInventoryUntilAcknowledged()
    {
        var (game, timeout, mark) = (Game.instance, Plugin.InventoryAuditConfig.LogoutTimeoutSeconds, host.Mark());
        // m_shuttingDown is private, so it is reached through reflection and reset to let Shutdown
        // run a second time.
        var (own, wait, shuttingDown) = (game.m_playerProfile, timeout.Value, AccessTools.Field(typeof(Game), "m_shuttingDown"));
        try
        {
            Play("logout", _ =>
            {
                game.m_playerProfile = ragnar;
                Join();
                Carry(I("Stone", 3));
                game.Shutdown();
                Assert.Equal([I("Stone", 3), I("Wood", 40)], Read("logout") is { Clean: true } s ? s.Items : null);
                Assert.DoesNotContain(host.LogSince(mark), line => line.Contains("not acknowledged"));
                shuttingDown.SetValue(game, false);
                // With a zero timeout, the second shutdown gets no acknowledgement from the server
                // in time and logs the stale-checkpoint warning.
                timeout.Value = 0;
                game.Shutdown();
            }, I("Wood", 40));
            Assert.Contains("Warning: Final inventory snapshot was not acknowledged before logout; the server may have only a potentially stale checkpoint.", host.LogSince(mark));
        }
        finally { (game.m_playerProfile, timeout.Value) = (own, wait); shuttingDown.SetValue(game, false); }
    }

    [Fact]
    public void ServerRefusesBadOrDisabledReportsAndForgetsOnDisconnect()
    {
        var (enabled, mark) = (Plugin.InventoryAuditConfig.Enabled, host.Mark());
        // Sends a raw report straight to the server RPC, bypassing the client's own sequencing.
        void Send(K kind, int number) => ZNet.instance.GetServerRPC().Invoke("evtetia.sysaro.tweaks.inventory-report",
            InventoryAudit.WriteReport(kind, number, 42, "R", S(false)));
        try
        {
            Play("refused", server =>
            {
                // Report number 0 fails the header check, and the Checkpoint that follows has no
                // accepted Join before it.
                Send(K.Join, 0);
                Send(K.Checkpoint, 1);
                EngineLoop.Frame();
                Assert.Contains("Warning: Could not audit inventory report: Invalid inventory report header.", host.LogSince(mark));
                // While the audit is disabled, neither a raw Join nor a real one stores anything.
                // Two frames after re-enabling it, the snapshot appears.
                enabled.Value = false;
                Send(K.Join, 1);
                Join();
                Assert.Null(Read("refused"));
                enabled.Value = true;
                EngineLoop.Frames(2);
                Assert.Equal([I("Wood", 40)], Read("refused").Items);
                // sessions is private to InventoryAudit and keyed by the peer's RPC, and
                // disconnecting must drop that entry.
                var (sessions, peer) = ((IDictionary)AccessTools.Field(typeof(InventoryAudit), "sessions").GetValue(Plugin.InventoryAudit), server.m_peers[0]);
                server.Disconnect(peer);
                Assert.False(sessions.Contains(peer.m_rpc));
            }, I("Wood", 40));
        }
        finally { enabled.Value = true; }
    }

    [Fact]
    public void SnapshotMergesStacksRefusesBadRowsAndDiffsPerQuality()
    {
        // Wood 20 and 30 merge into one row of 50, and the rows come out ordered with Stone ahead
        // of Wood.
        Assert.Equal([I("Stone", 1, 2), I("Wood", 50)], S(false, I("Wood", 20), I("Stone", 1, 2), I("Wood", 30)).Items);
        // Blank names, zero counts and quality 0 are each refused.
        foreach (var bad in new[] { I(" ", 1), I("Wood", 0), I("Wood", 1, 0) }) Assert.Throws<ArgumentException>(() => S(false, bad));
        // This call differs from the valid helper only in its timestamp kind, since Then is UTC
        // and DateTime.Now is local.
        Assert.Throws<ArgumentException>(() => new InventoryAuditSnapshot([], false, DateTime.Now));
        // Changes are counted per name and quality, so the Sword moving from quality 1 to 2 shows
        // as -1 and +1. Names sort ordinally, which puts uppercase B and S ahead of lowercase axe,
        // and quotes inside names are escaped.
        var changes = InventoryAuditData.Diff(S(true, I("Wood", 40), I("Stone", 5), I("Sword", 1)),
            S(false, I("Wood", 40), I("Sword", 1, 2), I("axe", 1), I("Bad\"name", 2)));
        Assert.Equal("+2 \"Bad\\\"name\" (quality 1), -5 \"Stone\" (quality 1), -1 \"Sword\" (quality 1), +1 \"Sword\" (quality 2), +1 \"axe\" (quality 1)",
            InventoryAuditData.FormatDiff(changes));
        // Equal totals after merging give no changes.
        Assert.Empty(InventoryAuditData.Diff(S(true, I("Wood", 40)), S(false, I("Wood", 10), I("Wood", 30))));
    }

    [Fact]
    public void StoreReadsNullWithoutAFileThrowsOnCorruptionAndReplacesInPlace()
    {
        var folder = Path.Combine(host.SaveDataPath, "audit-store");
        var files = new InventoryAuditStore(folder);
        try
        {
            // A missing file reads as null, and the second write to the same key replaces the file
            // instead of adding one.
            Assert.Null(files.Read(1, "p", 42));
            files.Write(1, "p", 42, S(false, I("Wood", 1)));
            files.Write(1, "p", 42, S(true, I("Wood", 2)));
            var file = Assert.Single(Directory.GetFiles(folder));
            Assert.Equal([I("Wood", 2)], files.Read(1, "p", 42).Items);
            // A different character ID on the same platform has no snapshot.
            Assert.Null(files.Read(1, "p", 43));
            // Truncated JSON surfaces as a JsonException, not as null.
            File.WriteAllText(file, "{");
            Assert.ThrowsAny<JsonException>(() => files.Read(1, "p", 42));
            Assert.Throws<ArgumentException>(() => files.Write(1, " ", 42, S(false)));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void SessionAcceptsReportsOnlyInOrder()
    {
        // The callback fails the test if the session reports anything, so every rejection below
        // happens without a message.
        var session = new InventoryAuditSession(store, 1, "session", message => Assert.Fail(message));
        bool Accept(K kind, long id = 42) => session.Accept(kind, id, "R", [I("Wood", 1)]);
        // The asserted order rules are these: nothing before Join, only one Join, a matching
        // character ID, kind 3 refused, checkpoints accepted between Join and Logout but not after
        // it, and a second Logout still accepted.
        Assert.Equal([false, true, false, false, false, true, true, false, true],
            new[] { Accept(K.Checkpoint), Accept(K.Join), Accept(K.Join), Accept(K.Checkpoint, 43), Accept((K)3),
                Accept(K.Checkpoint), Accept(K.Logout), Accept(K.Checkpoint), Accept(K.Logout) });
    }

    [Fact]
    public void ReadReportEnforcesItsLimits()
    {
        static ZPackage P(K kind, int number, long id, string name, params InventoryAuditItem[] items) =>
            new(InventoryAudit.WriteReport(kind, number, id, name, S(false, items)).GetArray());
        var read = InventoryAudit.ReadReport(P(K.Logout, 3, 42, "Ragnar", I("Wood", 2)), out var kind, out var number, out var id, out var name);
        Assert.Equal((K.Logout, 3, 42L, "Ragnar", true, I("Wood", 2)), (kind, number, id, name, read.Clean, read.Items.Single()));
        // 4097 items, one over the 4096-row limit.
        var many = Enumerable.Range(0, 4097).Select(i => I("i" + i, 1)).ToArray();
        // 4095 items plus one with a 256-character name, under a 256-character player name, sits
        // exactly at both limits and still parses.
        Assert.Equal(4096, InventoryAudit.ReadReport(P(K.Join, 1, 42, new('x', 256), [.. many[2..], I(new('y', 256), 1)]), out _, out _, out _, out _).Items.Count);
        // Each of these is just past one limit: kind 3, report number 0, character ID 0, a
        // 257-character player or item name, and 4097 rows.
        foreach (var bad in new[] { P((K)3, 1, 42, "R"), P(K.Join, 0, 42, "R"), P(K.Join, 1, 0, "R"),
            P(K.Join, 1, 42, new string('x', 257)), P(K.Join, 1, 42, "R", I(new string('x', 257), 1)), P(K.Join, 1, 42, "R", many) })
            Assert.Throws<InvalidDataException>(() => InventoryAudit.ReadReport(bad, out _, out _, out _, out _));
    }
}
