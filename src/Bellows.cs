/*
 * Turns player uses of a bellows piece into timed boost intervals stored on the piece's network
 * object, and computes the extra processing time they grant. Interact sends a pump RPC. On the
 * object's owner, RPC_Pump rechecks the sender's range, merges a new pulse in with
 * BellowsRules.AddPulse and writes the serialized history back. Intervals then gathers history
 * from enabled pieces in range for BonusTime. Bellows registers the piece prefab once vanilla
 * prefabs exist.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanbeNor;

internal readonly struct BellowsInterval
{
  internal double Start { get; }
  internal double End { get; }

  internal BellowsInterval(double start, double end)
  {
    Start = start;
    End = end;
  }
}

internal static class BellowsRules
{
  /// <summary>
  /// Pulses ending at or before now minus this many seconds are dropped, and older starts are
  /// clipped up to that cutoff.
  /// </summary>
  internal const double HistorySeconds = 3600;

  /// <summary>
  /// Merges [now, now + duration] into the history so that overlapping or touching spans become
  /// one, which is why another use refreshes a bellows instead of stacking. Example: history
  /// [100,105], now 103 and duration 5 give [100,108]. A zero, negative or NaN duration fails the
  /// end filter, leaving only the pruned history.
  /// </summary>
  internal static IReadOnlyList<BellowsInterval> AddPulse(
    IEnumerable<BellowsInterval> history,
    double now,
    double durationSeconds)
  {
    // A bad clock yields an empty history, which RPC_Pump then stores.
    if (double.IsNaN(now) || double.IsInfinity(now) || now < 0)
      return Array.Empty<BellowsInterval>();

    double cutoff = Math.Max(0, now - HistorySeconds);
    IEnumerable<BellowsInterval> candidates = history.Concat([new(now, now + durationSeconds)])
      .Where(interval => interval.Start >= 0 && interval.Start <= now &&
        interval.End > Math.Max(interval.Start, cutoff) && !double.IsInfinity(interval.End));

    var merged = new List<BellowsInterval>();
    foreach (BellowsInterval interval in candidates.OrderBy(interval => interval.Start))
    {
      double start = Math.Max(cutoff, interval.Start);
      if (merged.Count > 0 && start <= merged[merged.Count - 1].End)
      {
        BellowsInterval previous = merged[merged.Count - 1];
        merged[merged.Count - 1] = new(previous.Start, Math.Max(previous.End, interval.End));
      }
      else
      {
        merged.Add(new(start, interval.End));
      }
    }
    return merged;
  }

  /// <summary>
  /// Returns extra seconds for the real window [start, end]. Each covering interval counts each of
  /// its seconds speedMultiplier times, and the union of covered time is subtracted because the
  /// caller already counted it once. Example: window [0,10], intervals [2,6] and [4,8], multiplier
  /// 10: sum 8, union 6, bonus 74. Adding the 10 real seconds gives 84, which is 4 uncovered
  /// seconds plus 20 + 40 + 20.
  /// </summary>
  internal static double BonusTime(
    IEnumerable<BellowsInterval> intervals,
    double start,
    double end,
    double speedMultiplier)
  {
    // Rejected inputs give 0, and with a multiplier of at least 1 the sum is never below the
    // union, so the bonus is never negative.
    if (!(end > start) || double.IsInfinity(start) || double.IsInfinity(end) ||
        !(speedMultiplier >= 1) || double.IsInfinity(speedMultiplier)) return 0;

    double coveredReal = 0;
    double overlap = 0;
    double cursor = start;
    foreach (BellowsInterval interval in intervals.Select(interval => new BellowsInterval(
      Math.Max(start, interval.Start), Math.Min(end, interval.End))).Where(interval => interval.End > interval.Start)
      .OrderBy(interval => interval.Start))
    {
      coveredReal += interval.End - interval.Start;
      // Only the part of each span past the furthest end so far is added, so overlap ends up
      // holding the union length.
      overlap += Math.Max(0, interval.End - Math.Max(cursor, interval.Start));
      cursor = Math.Max(cursor, interval.End);
    }
    return speedMultiplier * coveredReal - overlap;
  }

  /// <summary>
  /// The layout is an int count followed by a Start and an End double per interval, which is the
  /// size Deserialize checks for.
  /// </summary>
  internal static byte[] Serialize(IReadOnlyList<BellowsInterval> history)
  {
    var writer = new ZPackage();
    writer.Write(history.Count);
    foreach (BellowsInterval interval in history)
    {
      writer.Write(interval.Start);
      writer.Write(interval.End);
    }
    return writer.GetArray();
  }

  internal static IReadOnlyList<BellowsInterval> Deserialize(byte[]? bytes)
  {
    if (bytes == null || bytes.Length < 4) return Array.Empty<BellowsInterval>();
    var reader = new ZPackage(bytes);
    int count = reader.ReadInt();
    // Requires exactly 4 bytes of count plus 16 per interval, computed in long so a huge count
    // cannot overflow. An empty history and any size mismatch both read as no intervals.
    if (count <= 0 || bytes.Length != 4L + count * 16L) return Array.Empty<BellowsInterval>();

    var intervals = new List<BellowsInterval>(count);
    double previousEnd = 0;
    for (int i = 0; i < count; i++)
    {
      double start = reader.ReadDouble();
      double end = reader.ReadDouble();
      // A single unordered, empty, NaN or infinite pair discards the whole history. Because
      // previousEnd starts at 0, negative starts are rejected too.
      if (!(start >= previousEnd) || !(end > start) || double.IsInfinity(start) || double.IsInfinity(end))
        return Array.Empty<BellowsInterval>();
      intervals.Add(new(start, end));
      previousEnd = end;
    }
    return intervals;
  }
}

/// <summary>
/// Component on each placed bellows. The instances list holds every enabled one for Intervals to
/// scan.
/// </summary>
internal sealed class BellowsPiece : MonoBehaviour, Hoverable, Interactable
{
  private const string PumpRpc = "evtetia.sysaro.tweaks.bellows-pump";
  private static readonly int PulsesKey = StringExtensionMethods.GetStableHashCode("evtetia.sysaro.tweaks.bellows-pulses");
  private static readonly List<BellowsPiece> instances = [];

  private ZNetView view = default!;
  private bool registered;
  private IReadOnlyList<BellowsInterval> history =
    Array.Empty<BellowsInterval>();
  /// <summary>
  /// History compares the ZDO's array with this one by reference and deserializes only when the
  /// stored array has been replaced.
  /// </summary>
  private byte[]? historyBytes;

  private void Awake()
  {
    view = GetComponent<ZNetView>();
    Initialize();
    BellowsDiagnostics.Record(gameObject, "Awake");
  }

  /// <summary>
  /// Initialize runs again here so the RPC still gets registered if the view becomes valid only
  /// after Awake. The remaining steps only log diagnostics at fixed delays.
  /// </summary>
  private IEnumerator Start()
  {
    Initialize();
    BellowsDiagnostics.Record(gameObject, "Start");
    yield return null;
    BellowsDiagnostics.Record(gameObject, "next frame");
    yield return new WaitForSecondsRealtime(1);
    BellowsDiagnostics.Record(gameObject, "after 1 second");
    yield return new WaitForSecondsRealtime(4);
    BellowsDiagnostics.Record(gameObject, "after 5 seconds");
  }

  private void OnEnable()
  {
    instances.Add(this);
    BellowsDiagnostics.Record(gameObject, "OnEnable");
  }
  private void OnDisable()
  {
    instances.Remove(this);
    BellowsDiagnostics.Record(gameObject, "OnDisable");
  }
  private void OnDestroy() => BellowsDiagnostics.Record(gameObject, "OnDestroy");

  private bool Initialize()
  {
    if (view == null || !view.IsValid()) return false;
    if (!registered)
    {
      view.Register(PumpRpc, RPC_Pump);
      registered = true;
    }
    return true;
  }

  private IReadOnlyList<BellowsInterval> History()
  {
    byte[]? serialized = view.GetZDO().GetByteArray(PulsesKey);
    if (!ReferenceEquals(serialized, historyBytes))
    {
      history = BellowsRules.Deserialize(serialized);
      historyBytes = serialized;
    }
    return history;
  }

  /// <summary>
  /// Lazily yields intervals that have started by now from every enabled, initialized bellows
  /// within radius of position. Intervals from different bellows are not merged, so BonusTime
  /// stacks them.
  /// </summary>
  internal static IEnumerable<BellowsInterval> Intervals(Vector3 position, float radius, double now)
  {
    foreach (BellowsPiece piece in instances)
    {
      if (!piece.Initialize() || (piece.transform.position - position).sqrMagnitude > radius * radius) continue;
      // The network broadcast is the only write and is owner-only, so every peer
      // can apply the same timestamps to native smelter, kiln or refinery work.
      foreach (BellowsInterval interval in piece.History())
        if (interval.Start <= now) yield return interval;
    }
  }

  public string GetHoverName() => GetComponent<Piece>().m_name;
  public float GetHoverOffset() => 0;
  public string? GetHoverText() => Localization.instance.Localize(GetHoverName()
    + "\n[<color=yellow><b>$KEY_Use</b></color>] Blow bellows");

  public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

  /// <summary>
  /// Only a fresh press by the living local player within 4 m (16 is 4 squared), with a positive
  /// duration and a bow emote that starts, sends the RPC. The method returns false either way.
  /// </summary>
  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    if (!hold && user is Player player && player == Player.m_localPlayer && !player.IsDead() && Initialize() &&
        Plugin.BellowsConfig.DurationSeconds.Value > 0 && (player.transform.position -
         transform.position).sqrMagnitude <= 16f && player.StartEmote("bow", oneshot: true))
      view.InvokeRPC(PumpRpc);
    return false;
  }

  private void RPC_Pump(long sender)
  {
    if (!Initialize() || !view.IsOwner()) return;
    // The owner rechecks that a living player owned by the sender is within 4 m before accepting
    // the pulse.
    if (!Player.GetAllPlayers().Exists(player =>
    {
      ZNetView playerView = player.GetComponent<ZNetView>();
      return !player.IsDead() && playerView != null && playerView.IsValid() && playerView.GetZDO().GetOwner() == sender &&
        (player.transform.position - transform.position).sqrMagnitude <= 16f;
    })) return;

    // DateTime ticks are 100 ns, so dividing by 1e7 gives seconds, the same unit BellowsProcessing
    // uses.
    double now = ZNet.instance.GetTime().Ticks / 1e7;
    IReadOnlyList<BellowsInterval> updated = BellowsRules.AddPulse(History(), now, Plugin.BellowsConfig.DurationSeconds.Value);
    ZDO zdo = view.GetZDO();
    zdo.Set(PulsesKey, BellowsRules.Serialize(updated));
    // Sends the changed ZDO at once rather than waiting for normal sync.
    ZDOMan.instance.ForceSendZDO(zdo.m_uid);
  }
}

internal sealed class Bellows : IDisposable
{
  internal const string PrefabName = "Sysaro_Bellows";
  private CustomPiece? piece;

  internal Bellows() => PrefabManager.OnVanillaPrefabsAvailable += Register;

  /// <summary>
  /// The null check stops a second registration. The handler is removed only after AddPiece
  /// succeeds, so a failure is logged and retried on the next vanilla-prefab event.
  /// </summary>
  private void Register()
  {
    if (piece != null) return;
    try
    {
      var pieceConfig = new PieceConfig
      {
        Name = "Stomping bellows",
        Description = "Use these bellows to briefly accelerate nearby smelters, kilns, windmills, spinning wheels and refineries. Multiple bellows let other Vikings help.",
        PieceTable = "Hammer",
        Category = "Crafting",
        CraftingStation = "forge",
        Requirements = [
          new RequirementConfig("Wood", 20),
          new RequirementConfig("DeerHide", 10),
          new RequirementConfig("Bronze", 5)
        ]
      };
      var custom = new CustomPiece(PrefabName, "forge_ext1", pieceConfig);
      GameObject prefab = custom.PiecePrefab;
      // Removing StationExtension from the cloned forge bellows stops the copy from acting as a
      // forge extension, and BellowsPiece supplies the interaction instead.
      UnityEngine.Object.DestroyImmediate(prefab.GetComponent<StationExtension>());
      prefab.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
      prefab.AddComponent<BellowsPiece>();
      if (!PieceManager.Instance.AddPiece(custom))
        throw new InvalidOperationException("Could not register stomping bellows.");
      piece = custom;
      PrefabManager.OnVanillaPrefabsAvailable -= Register;
      Plugin.Log.LogInfo("Stomping bellows registered with the native forge bellows model and colliders.");
    }
    catch (Exception ex)
    {
      Plugin.Log.LogError("Could not register stomping bellows: " + ex);
    }
  }

  public void Dispose() => PrefabManager.OnVanillaPrefabsAvailable -= Register;
}
