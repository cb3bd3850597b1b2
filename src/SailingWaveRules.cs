/*
 * Pure shape and timing math shared by the wave volume and its mesh: a raised-cosine footprint, a
 * shallow-depth factor and smoothstep easing between two values.
 */
using System;

namespace LanbeNor;

internal static class SailingWaveRules
{
    internal const float Width = 90f, Length = 150f, FadeSeconds = 5f;

    /// <summary>
    /// Product of two raised cosines, full at the centre and zero at the edges; across 22.5 gives
    /// (1 + cos(π/2)) × 2 / 4 = 0.5 of the height.
    /// </summary>
    internal static float Height(float across, float along, float height)
    {
        if (Math.Abs(across) >= Width / 2f || Math.Abs(along) >= Length / 2f) return 0f;
        return height * (float)((1 + Math.Cos(across * Math.PI * 2 / Width)) *
            (1 + Math.Cos(along * Math.PI * 2 / Length)) / 4);
    }

    /// <summary>
    /// Smoothstep over depth 0.25 to 1; depths at or below 0.25 give 0.
    /// </summary>
    internal static float ShallowFactor(float normalizedDepth)
    {
        float progress = Math.Max(0, Math.Min(1, (normalizedDepth - .25f) / .75f));
        return progress * progress * (3 - 2 * progress);
    }

    internal static float Rise(float initial, double age, float seconds)
        => Transition(initial, 1, age, seconds);

    /// <summary>
    /// Smoothstep of age / seconds clamped to 0..1; at half the time the weight is 0.5.
    /// </summary>
    internal static float Transition(float initial, float target, double age, float seconds)
    {
        float progress = (float)Math.Max(0, Math.Min(1, age / seconds));
        return initial + ((target - initial) * progress * progress * (3 - 2 * progress));
    }

    internal static float Fade(float initial, double age)
        => Transition(initial, 0, age, FadeSeconds);
}
