/*
 * Binds one server-synced processing speed multiplier that defaults to 25 and must be at least 1.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;

internal sealed class ProcessingConfig
{
    internal ConfigEntry<float> SpeedMultiplier { get; }

    internal ProcessingConfig(ConfigFile config)
    {
        // The float.MaxValue upper bound leaves the range open-ended above 1.
        SpeedMultiplier = config.BindConfig(
            "Processing",
            "SpeedMultiplier",
            25f,
            "Processing speed for smelters, blast furnaces, kilns, windmills, spinning wheels and refineries. " +
            "1 uses normal speed. Fuel per product, output amounts and native operating conditions stay unchanged.",
            synced: true,
            acceptableValues: new AcceptableValueRange<float>(1f, float.MaxValue));
    }
}
