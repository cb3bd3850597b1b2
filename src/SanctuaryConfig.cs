/*
 * Binds the two radius settings that a Sanctuary Stone reads: the target radius for new stones and
 * a cap applied whenever a radius or target is computed. Both are limited to 0–10,000 m.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;

internal sealed class SanctuaryConfig {
  internal ConfigEntry<float> InitialRadius { get; }
  internal ConfigEntry<float> MaximumRadius { get; }

  internal SanctuaryConfig(ConfigFile config) {
    InitialRadius = config.BindConfig("Sanctuary Stone", "InitialRadius", 50f,
      "Target radius in metres for a newly placed Sanctuary Stone. Growth starts at zero and takes one in-game day.", true,
      acceptableValues: new AcceptableValueRange<float>(0f, 10_000f));
    // A cap of zero makes every computed radius zero, which leaves stones with their area sphere
    // disabled.
    MaximumRadius = config.BindConfig("Sanctuary Stone", "MaximumRadius", 200f,
      "Maximum selectable radius in metres. Reducing this also caps existing protection. Zero disables protection.", true,
      acceptableValues: new AcceptableValueRange<float>(0f, 10_000f));
  }
}
