/*
 * Logs detailed snapshots of bellows pieces. Harmony prefixes on Player.PlacePiece,
 * WearNTear.Destroy and ZNetView.ResetZDO act only on objects carrying BellowsPiece, and
 * BellowsPiece calls Record from its lifecycle methods. Both paths write one log line with the
 * network object's state, renderers and colliders, and destroy and reset also add a stack trace.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace LanbeNor;

internal static class BellowsDiagnostics
{
  [HarmonyPatch(typeof(Player), "PlacePiece", typeof(Piece), typeof(Vector3), typeof(Quaternion),
    typeof(bool), typeof(bool))]
  private static class PlacedPiece
  {
    /// <summary>
    /// Because this runs before placement, piece is the prefab being placed, and pos and rot are
    /// the target transform rather than the prefab's own.
    /// </summary>
    private static void Prefix(Piece piece, Vector3 pos, Quaternion rot)
    {
      if (piece.GetComponent<BellowsPiece>() != null)
        Record(piece.gameObject, $"Player.PlacePiece prefab target={pos} rotation={rot.eulerAngles}");
    }
  }

  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
  private static class DestroyedPiece
  {
    /// <summary>
    /// The stack trace shows which call path started the destruction.
    /// </summary>
    private static void Prefix(WearNTear __instance)
    {
      if (__instance.GetComponent<BellowsPiece>() != null)
        Record(__instance.gameObject, "WearNTear.Destroy", trace: true);
    }
  }

  [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.ResetZDO))]
  private static class ResetNetworkView
  {
    private static void Prefix(ZNetView __instance)
    {
      if (__instance.GetComponent<BellowsPiece>() != null)
        Record(__instance.gameObject, "ZNetView.ResetZDO", trace: true);
    }
  }

  /// <summary>
  /// Any exception while gathering state is caught and logged as a warning, so a diagnostic never
  /// interrupts the patched game method or the lifecycle call.
  /// </summary>
  internal static void Record(GameObject piece, string stage, bool trace = false)
  {
    try
    {
      ZNetView view = piece.GetComponent<ZNetView>();
      ZDO? zdo = view != null ? view.GetZDO() : null;
      Renderer[] renderers = piece.GetComponentsInChildren<Renderer>(true);
      Collider[] colliders = piece.GetComponentsInChildren<Collider>(true);
      // Health and support show -1 when unset. A missing view, or a view without a ZDO, reports
      // none/ghost.
      string zdoText = zdo == null ? "none/ghost" :
        $"{zdo.m_uid} type={zdo.Type} owner={zdo.GetOwner()} pos={zdo.GetPosition()} " +
        $"health={zdo.GetFloat(ZDOVars.s_health, -1)} support={zdo.GetFloat(ZDOVars.s_support, -1)}";
      Plugin.Log.LogInfo($"[Bellows diagnostic] {stage} instance={piece.GetInstanceID()} " +
        $"name={piece.name} frame={Time.frameCount} active={piece.activeSelf}/{piece.activeInHierarchy} " +
        $"pos={piece.transform.position} scale={piece.transform.lossyScale} layer={piece.layer} " +
        $"parent={piece.transform.parent?.name ?? "none"} zdo={zdoText} renderers=[" +
        string.Join("; ", renderers.Select(renderer => $"{renderer.name} enabled={renderer.enabled} " +
          $"active={renderer.gameObject.activeInHierarchy} layer={renderer.gameObject.layer} bounds={renderer.bounds} " +
          $"shader={renderer.sharedMaterial?.shader?.name ?? "none"}")) +
        "] colliders=[" + string.Join("; ", colliders.Select(collider => $"{collider.name}:{collider.GetType().Name} " +
          $"enabled={collider.enabled} active={collider.gameObject.activeInHierarchy} trigger={collider.isTrigger} " +
          $"layer={collider.gameObject.layer} bounds={collider.bounds}")) +
        "]" + (trace ? Environment.NewLine + Environment.StackTrace : ""));
    }
    catch (Exception ex)
    {
      Plugin.Log.LogWarning($"[Bellows diagnostic] Could not capture {stage}: {ex.Message}");
    }
  }
}
