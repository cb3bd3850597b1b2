using HarmonyLib;

namespace LanbeNor;

/// <summary>
/// Speeds up Smelter stations near active bellows by adding BellowsRules.BonusTime to the elapsed
/// time that GetDeltaTime returns, but only on the station's owner.
/// </summary>
[HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
internal static class BellowsProcessing
{
  /// <summary>
  /// Captures the stored start time in seconds before GetDeltaTime runs, defaulting to now when it
  /// is unset. NaN in __state tells Postfix to skip, as happens on non-owners.
  /// </summary>
  private static void Prefix(ZNetView ___m_nview, out double __state)
  {
    __state = double.NaN;
    if (___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner() || ZNet.instance == null) return;
    long now = ZNet.instance.GetTime().Ticks;
    double last = ___m_nview.GetZDO().GetLong(ZDOVars.s_startTime, now) / 1e7;
    __state = last;
  }

  private static void Postfix(Smelter __instance, double __state, ref double __result)
  {
    if (double.IsNaN(__state) || !(__result > 0) || double.IsInfinity(__result)) return;
    double end = __state + __result;
    __result += BellowsRules.BonusTime(
      BellowsPiece.Intervals(__instance.transform.position, Plugin.BellowsConfig.Radius.Value, end),
      __state, end, Plugin.BellowsConfig.SpeedMultiplier.Value);
  }
}
