/*
 * Immutable record of one growth phase, in which the radius moves linearly from StartRadius to
 * TargetRadius over one day length starting at StartedAt, capped by the configured maximum.
 */
using System;

namespace LanbeNor;

internal readonly struct SanctuaryGrowth(float startRadius, float targetRadius, double startedAt) {
  internal float StartRadius { get; } = startRadius;
  internal float TargetRadius { get; } = targetRadius;
  internal double StartedAt { get; } = startedAt;

  internal float Radius(double now, float dayLength, float maximumRadius) {
    if (!Valid(now, dayLength, maximumRadius)) return 0;
    // Example: start 0, target 50, a day length of 1800 s and now 900 s after StartedAt give
    // fraction 0.5 and radius 25; with a maximum of 20 the result is 20.
    var fraction = Math.Max(0, Math.Min(1, (now - StartedAt) / dayLength));
    return (float)Math.Min(maximumRadius, StartRadius + ((double)TargetRadius - StartRadius) * fraction);
  }

  internal SanctuaryGrowth Retarget(float target, double now, float dayLength, float maximumRadius) {
    // An invalid state, or a negative or non-finite target, leaves the growth unchanged.
    if (!Valid(now, dayLength, maximumRadius) || float.IsNaN(target) || float.IsInfinity(target) || target < 0) return this;
    target = Math.Min(target, maximumRadius);
    // Setting the same effective target returns the existing growth, so its progress does not
    // restart.
    if (target == Math.Min(TargetRadius, maximumRadius)) return this;
    // Shrinking takes effect at once, while growing continues from the current radius. At 25 of
    // 50, a target of 10 gives (10, 10, now) and a target of 100 gives (25, 100, now).
    return new(Math.Min(Radius(now, dayLength, maximumRadius), target), target, now);
  }

  /// <summary>
  /// Also requires TargetRadius &gt;= StartRadius, which Retarget keeps by starting no higher than
  /// the new target. Failing any check makes Radius return 0.
  /// </summary>
  private bool Valid(double now, float dayLength, float maximumRadius) => !float.IsNaN(StartRadius) && !float.IsInfinity(StartRadius) && StartRadius >= 0
    && !float.IsNaN(TargetRadius) && !float.IsInfinity(TargetRadius) && TargetRadius >= StartRadius && !double.IsNaN(StartedAt)
    && !double.IsInfinity(StartedAt) && StartedAt >= 0 && !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0
    && !float.IsNaN(dayLength) && !float.IsInfinity(dayLength) && dayLength > 0 && !float.IsNaN(maximumRadius)
    && !float.IsInfinity(maximumRadius) && maximumRadius >= 0;
}
