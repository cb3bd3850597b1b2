/*
 * Client and server halves of an inventory report exchange over two custom RPCs. A client
 * connected to a remote server sends a Join report when the local player loads, periodic
 * Checkpoint reports from Tick, and, after a successful profile save during shutdown, a Logout
 * report of the saved inventory, then waits for the server to echo its number. The server decodes
 * reports with size checks and hands them to one InventoryAuditSession per connection, opened by
 * the first Join, acknowledging each accepted Logout. The Harmony patches at the bottom feed game
 * events into the shared Plugin.InventoryAudit instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;

namespace LanbeNor;

internal sealed class InventoryAudit
{
    private const string ReportRpc = "evtetia.sysaro.tweaks.inventory-report";
    private const string AckRpc = "evtetia.sysaro.tweaks.inventory-ack";
    private const int MaximumItems = 4096;
    private const int MaximumReportSize = 1048576;
    private const int MaximumTextLength = 256;

    /// <summary>
    /// Server side: one session per peer connection, keyed by its RPC; only a Join creates an
    /// entry, and Forget or ZNet teardown removes it.
    /// </summary>
    private readonly Dictionary<ZRpc, InventoryAuditSession> sessions = new Dictionary<ZRpc, InventoryAuditSession>();
    private InventoryAuditStore store;
    /// <summary>
    /// Client side: the server RPC that reports go to, null when not connected to a remote server;
    /// the fields below describe that connection.
    /// </summary>
    private ZRpc clientRpc;
    private PlayerProfile profile;
    private InventoryAuditSnapshot joinedInventory;
    /// <summary>
    /// Inventory captured at the last SavePlayerData; persistedInventory takes it only after Save
    /// reports success, so Logout sends what a successful save wrote.
    /// </summary>
    private InventoryAuditSnapshot serializedInventory;
    private InventoryAuditSnapshot persistedInventory;
    private bool sentJoin;
    private bool shutdownSaveSucceeded;
    private bool finishing;
    /// <summary>
    /// Last report number sent, starting at 1 per connection; acknowledged holds the latest number
    /// the server echoed.
    /// </summary>
    private int sequence;
    private int acknowledged;
    private float nextCheckpoint;

    private void Register(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>(ReportRpc, (rpc, packet) => Receive(peer, packet));
        // Acks from any RPC other than the current server connection are not counted.
        peer.m_rpc.Register<int>(AckRpc, (rpc, number) =>
        {
            if (rpc == clientRpc)
            {
                acknowledged = number;
            }
        });
    }

    private static InventoryAuditSnapshot Capture(Player player)
    {
        var items = player.GetInventory().GetAllItems().Select(item => new InventoryAuditItem(
            item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
            item.m_quality,
            item.m_stack));
        return new InventoryAuditSnapshot(items, false, DateTime.UtcNow);
    }

    private void Loaded(PlayerProfile loadedProfile, Player player)
    {
        var net = ZNet.instance;
        if (net == null || net.IsServer() || Game.instance == null || player != Player.m_localPlayer)
        {
            return;
        }

        var serverRpc = net.GetServerRPC();
        // A reload on the same server connection keeps the existing sequence and Join state.
        if (serverRpc == null || serverRpc == clientRpc)
        {
            return;
        }

        var snapshot = Capture(player);
        clientRpc = serverRpc;
        profile = loadedProfile;
        joinedInventory = snapshot;
        // Until a save happens, checkpoints with no local player fall back to the joining
        // inventory.
        serializedInventory = joinedInventory;
        persistedInventory = null;
        sentJoin = false;
        shutdownSaveSucceeded = false;
        sequence = 0;
        acknowledged = 0;
        SendJoin();
    }

    private void SendJoin()
    {
        // Sends Join once per connection, and again after the feature is disabled and re-enabled,
        // because Tick clears sentJoin.
        if (!sentJoin && joinedInventory != null && Plugin.InventoryAuditConfig.Enabled.Value)
        {
            Send(InventoryAuditReportKind.Join, joinedInventory);
            sentJoin = true;
            nextCheckpoint = UnityEngine.Time.realtimeSinceStartup + Plugin.InventoryAuditConfig.SnapshotIntervalSeconds.Value;
        }
    }

    internal void Tick()
    {
        if (!Plugin.InventoryAuditConfig.Enabled.Value)
        {
            sentJoin = false;
            return;
        }

        // Checkpoints pause when the server connection changed, while FinishLogout is waiting, and
        // during shutdown.
        if (clientRpc == null || ZNet.instance == null || ZNet.instance.IsServer() || clientRpc != ZNet.instance.GetServerRPC() || finishing || Game.instance == null || Game.instance.IsShuttingDown())
        {
            return;
        }

        SendJoin();
        if (UnityEngine.Time.realtimeSinceStartup < nextCheckpoint)
        {
            return;
        }

        nextCheckpoint = UnityEngine.Time.realtimeSinceStartup + Plugin.InventoryAuditConfig.SnapshotIntervalSeconds.Value;
        // Without a local player the last saved inventory is reported; if that is null this
        // checkpoint is skipped while the timer still advances.
        var snapshot = Player.m_localPlayer != null ? Capture(Player.m_localPlayer) : serializedInventory;
        if (snapshot != null)
        {
            Send(InventoryAuditReportKind.Checkpoint, snapshot);
        }
    }

    private int Send(InventoryAuditReportKind kind, InventoryAuditSnapshot snapshot)
    {
        // checked makes a wrapped sequence throw instead of sending a non-positive number, which
        // ReadReport would reject.
        var number = checked(++sequence);
        clientRpc.Invoke(ReportRpc, WriteReport(kind, number, profile.GetPlayerID(), profile.GetName(), snapshot));
        return number;
    }

    internal static ZPackage WriteReport(InventoryAuditReportKind kind, int number, long characterId, string name, InventoryAuditSnapshot snapshot)
    {
        // Field order is the wire format ReadReport expects: kind, number, character id, name,
        // item count, then identity, quality and count per item.
        var package = new ZPackage();
        package.Write((int)kind);
        package.Write(number);
        package.Write(characterId);
        package.Write(name);
        package.Write(snapshot.Items.Count);
        foreach (var item in snapshot.Items)
        {
            package.Write(item.Item);
            package.Write(item.Quality);
            package.Write(item.Count);
        }
        return package;
    }

    internal static InventoryAuditSnapshot ReadReport(ZPackage packet, out InventoryAuditReportKind kind, out int number, out long characterId, out string name)
    {
        if (packet.Size() > MaximumReportSize)
        {
            throw new InvalidDataException("Inventory report exceeds size limit.");
        }

        kind = (InventoryAuditReportKind)packet.ReadInt();
        number = packet.ReadInt();
        characterId = packet.ReadLong();
        name = packet.ReadString();
        var count = packet.ReadInt();
        // Rejects unknown kinds, numbers of 0 or less, a zero character id, names over 256
        // characters and item counts outside 0..4096 before sizing the list from count.
        if (kind < InventoryAuditReportKind.Join || kind > InventoryAuditReportKind.Logout || number <= 0 || characterId == 0L || name.Length > MaximumTextLength || count < 0 || count > MaximumItems)
        {
            throw new InvalidDataException("Invalid inventory report header.");
        }

        var items = new List<InventoryAuditItem>(count);
        for (var i = 0; i < count; i++)
        {
            var identity = packet.ReadString();
            if (identity.Length > MaximumTextLength)
            {
                throw new InvalidDataException("Inventory item identity exceeds size limit.");
            }
            items.Add(new InventoryAuditItem(identity, packet.ReadInt(), packet.ReadInt()));
        }

        return new InventoryAuditSnapshot(items, kind == InventoryAuditReportKind.Logout, DateTime.UtcNow);
    }

    private void Receive(ZNetPeer peer, ZPackage packet)
    {
        try
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || !peer.IsReady() || !Plugin.InventoryAuditConfig.Enabled.Value)
            {
                return;
            }

            var snapshot = ReadReport(packet, out var kind, out var number, out var characterId, out var name);
            // A report from a peer without a session is dropped unless it is a Join, which opens
            // one.
            if (!sessions.TryGetValue(peer.m_rpc, out var session))
            {
                if (kind != InventoryAuditReportKind.Join)
                {
                    return;
                }

                if (store == null)
                {
                    store = new InventoryAuditStore(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "LanbeNor", "inventory-audit"));
                }

                session = new InventoryAuditSession(store, net.GetWorldUID(), peer.m_socket.GetHostName(), message => Plugin.Log.LogWarning(message));
                sessions.Add(peer.m_rpc, session);
            }

            // Only an accepted Logout is acknowledged, with the client's own number, and the
            // socket is flushed so the ack goes out before the client disconnects.
            if (session.Accept(kind, characterId, name, snapshot.Items) && kind == InventoryAuditReportKind.Logout)
            {
                peer.m_rpc.Invoke(AckRpc, number);
                peer.m_socket.Flush();
            }
        }
        catch (Exception exception)
        {
            Warn("Could not audit inventory report", exception);
        }
    }

    private void Saved(PlayerProfile savedProfile, Player player)
    {
        if (profile == savedProfile && player == Player.m_localPlayer)
        {
            // Clearing first means a failing Capture leaves null rather than an older inventory,
            // so Persisted passes null on and FinishLogout sends nothing.
            serializedInventory = null;
            serializedInventory = Capture(player);
        }
    }

    private void Persisted(PlayerProfile savedProfile, bool success)
    {
        if (success && profile == savedProfile)
        {
            persistedInventory = serializedInventory;
            if (Game.instance != null && Game.instance.IsShuttingDown())
            {
                // Only a save that succeeds during shutdown, with a captured inventory, arms
                // FinishLogout.
                shutdownSaveSucceeded = persistedInventory != null;
            }
        }
    }

    private void FinishLogout()
    {
        // finishing blocks re-entry and pauses Tick's checkpoints while the wait loop runs.
        if (finishing || !shutdownSaveSucceeded || persistedInventory == null || !sentJoin || !Plugin.InventoryAuditConfig.Enabled.Value || clientRpc == null)
        {
            return;
        }

        finishing = true;
        try
        {
            var rpc = clientRpc;
            var snapshot = persistedInventory;
            var number = Send(InventoryAuditReportKind.Logout, snapshot);
            var stopwatch = Stopwatch.StartNew();
            // Pumps the connection by hand while blocking the calling thread: Flush sends the
            // report and Update processes incoming RPCs such as the ack, for up to
            // LogoutTimeoutSeconds while the socket stays connected.
            while (stopwatch.Elapsed.TotalSeconds < Plugin.InventoryAuditConfig.LogoutTimeoutSeconds.Value && rpc.GetSocket().IsConnected())
            {
                rpc.GetSocket().Flush();
                rpc.Update(0f);
                // Stops waiting when Forget or ZNet teardown cleared the connection state during
                // Update.
                if (clientRpc != rpc || persistedInventory == null)
                {
                    break;
                }

                // A newer successful save during the wait is resent under a new number, so only an
                // ack for the latest snapshot ends the wait.
                if (snapshot != persistedInventory)
                {
                    snapshot = persistedInventory;
                    number = Send(InventoryAuditReportKind.Logout, snapshot);
                }
                else if (acknowledged == number)
                {
                    return;
                }

                Thread.Sleep(10);
            }

            Plugin.Log.LogWarning("Final inventory snapshot was not acknowledged before logout; the server may have only a potentially stale checkpoint.");
        }
        catch (Exception exception)
        {
            Warn("Could not confirm final inventory snapshot", exception);
        }
        finally
        {
            finishing = false;
        }
    }

    private void Forget(ZNetPeer peer)
    {
        // Also resets the client state when the peer is this client's server, so the next load
        // starts a fresh Join.
        sessions.Remove(peer.m_rpc);
        if (peer.m_rpc == clientRpc)
        {
            clientRpc = null;
            profile = null;
            persistedInventory = null;
            joinedInventory = serializedInventory = null;
            sentJoin = false;
        }
    }

    private static void Warn(string message, Exception exception)
    {
        Plugin.Log.LogWarning(message + ": " + exception.Message);
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class RegisterMessages
    {
        private static void Postfix(ZNetPeer peer)
        {
            try
            {
                Plugin.InventoryAudit.Register(peer);
            }
            catch (Exception exception)
            {
                Warn("Could not register inventory audit", exception);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
    private static class CaptureJoin
    {
        /// <summary>
        /// Priority.Last runs this after other LoadPlayerData postfixes, so the captured inventory
        /// includes their changes.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerProfile __instance, Player player)
        {
            try
            {
                Plugin.InventoryAudit.Loaded(__instance, player);
            }
            catch (Exception exception)
            {
                Warn("Could not capture joining inventory", exception);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "SavePlayerData")]
    private static class CaptureSerializedInventory
    {
        private static void Postfix(PlayerProfile __instance, Player player)
        {
            try
            {
                Plugin.InventoryAudit.Saved(__instance, player);
            }
            catch (Exception exception)
            {
                Warn("Could not capture saved inventory", exception);
            }
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), "Save")]
    private static class TrackSuccessfulSave
    {
        private static void Postfix(PlayerProfile __instance, bool __result)
        {
            Plugin.InventoryAudit.Persisted(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    private static class BeginLogoutSave
    {
        private static void Prefix(Game __instance)
        {
            // A new shutdown clears any earlier success flag; a repeated call while already
            // shutting down keeps it.
            if (!__instance.IsShuttingDown())
            {
                Plugin.InventoryAudit.shutdownSaveSucceeded = false;
            }
        }
    }

    [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
    private static class SendFinalInventory
    {
        private static void Postfix(Game __instance)
        {
            if (__instance.IsShuttingDown())
            {
                // FinishLogout itself returns unless a shutdown save succeeded and Join was sent.
                Plugin.InventoryAudit.FinishLogout();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    private static class DropSession
    {
        private static void Prefix(ZNetPeer peer)
        {
            if (peer != null)
            {
                Plugin.InventoryAudit.Forget(peer);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    private static class ClearNetworkSession
    {
        private static void Postfix()
        {
            // ZNet teardown drops every server session and all client connection state, as Forget
            // would for each peer.
            var audit = Plugin.InventoryAudit;
            audit.sessions.Clear();
            audit.clientRpc = null;
            audit.profile = null;
            audit.persistedInventory = null;
            audit.joinedInventory = audit.serializedInventory = null;
            audit.sentJoin = false;
        }
    }
}
