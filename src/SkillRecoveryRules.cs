/*
 * Formulas for skill recovery: the level kept after death and a piecewise-linear experience
 * multiplier.
 */
namespace LanbeNor;

internal static class SkillRecoveryRules
{
  internal static float RetainedLevel(float peak,
                                      float retentionPercent)
  {
    // A non-positive, NaN or infinite peak keeps nothing; peak 60 at 50 percent keeps 30.
    return peak <= 0f || float.IsNaN(peak) || float.IsInfinity(peak)
             ? 0f
             : peak * retentionPercent / 100f;
  }

  internal static float Multiplier(float position,
                                   float peak,
                                   float retentionPercent,
                                   float startMultiplier,
                                   float kneeMultiplier,
                                   float kneePercent)
  {
    if (peak <= 0f ||
        float.IsNaN(peak) ||
        float.IsInfinity(peak) ||
        float.IsNaN(position) ||
        float.IsInfinity(position) ||
        position >= peak)
      return 1f;

    // Example: retention 50, knee 80, start multiplier 3, knee multiplier 2, position 65 of peak
    // 100. This gives distance 0.65 and 3 + (2 - 3) * 0.15 / 0.3 = 2.5.
    var distance = position / peak;
    var start = retentionPercent / 100f;
    var knee = kneePercent / 100f;

    if (distance <= start)
      return startMultiplier;

    // A knee outside the open range from start to 1 is ignored, giving one straight line from
    // startMultiplier up to 1 at the peak.
    if (knee <= start || knee >= 1f)
      return startMultiplier +
             (1f - startMultiplier) * (distance - start) / (1f - start);

    if (distance < knee)
      return startMultiplier +
             (kneeMultiplier - startMultiplier) * (distance - start) / (knee - start);

    return kneeMultiplier +
           (1f - kneeMultiplier) * (distance - knee) / (1f - knee);
  }
}
