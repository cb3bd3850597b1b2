using System;

namespace LanbeNor;

internal static class SailingRules
{
    /// <summary>
    /// Stock calm-water speeds these ships converge to in the ideal-wind full-sail
    /// state (m/s).
    /// </summary>
    internal static float ReferenceSpeed(string prefab)
        => prefab switch
        {
            "VikingShip" => 9.632072f,
            "VikingShip_Ashlands" => 8.891129f,
            _ => 0f
        };

    /// Second reverse gear's stock reference: the ship's own calibration point.
    internal static float ReverseReferenceSpeed(string prefab)
        => prefab switch
        {
            "VikingShip" => 3.1745f,
            "VikingShip_Ashlands" => 2.5128f,
            _ => 0f
        };

    /// Runtime throttle changes move toward the target by the initial delta divided
    /// by the configured acceleration time for every simulation frame.
    internal static float NextSpeed(
        float current,
        float initial,
        float target,
        float seconds,
        float dt)
    {
        // Step size depends on the gap at activation, so acceleration takes the configured seconds
        // regardless of the current speed.
        float range = Math.Abs(target - initial);
        // With equal initial and target, the target's size sets the rate. Example: 0 to 20 over 20
        // seconds moves 1 per second.
        float perSecond = (range > 0f ? range : Math.Abs(target)) / seconds;
        float step = perSecond * dt;
        return current < target
            ? Math.Min(target, current + step)
            : Math.Max(target, current - step);
    }
}
