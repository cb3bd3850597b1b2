/*
 * Binds three server-synced bellows settings. SpeedMultiplier and Radius feed BellowsProcessing,
 * while DurationSeconds sets the pulse length in RPC_Pump and, at zero, blocks Interact.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;

internal sealed class BellowsConfig
{
  internal ConfigEntry<float> SpeedMultiplier { get; }
  internal ConfigEntry<float> DurationSeconds { get; }
  internal ConfigEntry<float> Radius { get; }

  internal BellowsConfig(ConfigFile config)
  {
    // The lower bound of 1 matches BonusTime, which grants nothing for a multiplier under 1.
    SpeedMultiplier = config.BindConfig("Bellows", "SpeedMultiplier", 10f,
      "Processing speed per active bellows. One bellows gives this multiplier, two give twice it; " +
      "no active bellows leaves normal speed. Fuel and output per product stay unchanged.", synced: true,
      acceptableValues: new AcceptableValueRange<float>(1, float.MaxValue));

    // Zero is refused in Interact, and AddPulse would also drop a zero-length pulse.
    DurationSeconds = config.BindConfig("Bellows", "DurationSeconds", 5f,
      "Seconds of boost after a player uses the bellows. Another use refreshes that bellows' " +
      "timer without adding another stack. Zero disables new boosts.", synced: true,
      acceptableValues: new AcceptableValueRange<float>(0, float.MaxValue));

    Radius = config.BindConfig("Bellows", "Radius", 20f,
      "Boost every smelter, blast furnace, kiln, windmill, spinning wheel and refinery " +
      "within this many metres. Does not affect cooking stations, fermenters, beehives or sap collectors.",
      synced: true, acceptableValues: new AcceptableValueRange<float>(0, float.MaxValue));
  }
}
