/*
 * Groups the synced sailing settings into three gear profiles: fourth, fifth and reverse. Each
 * profile binds the same five keys under its own config section. SailingConfig builds the profiles
 * once from a ConfigFile, and For maps a SailingGear to its profile. For falls back to the
 * fourth-gear profile for any other value, None included. The gear label and reference phrase only
 * go into description text, while speed, wave height and shallow-fade defaults differ per gear.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;

internal sealed class SailingConfig
{
    internal SailingGearConfig Fourth { get; }
    internal SailingGearConfig Fifth { get; }
    internal SailingGearConfig Reverse { get; }

    internal SailingConfig(ConfigFile config)
    {
        // Fourth gear keeps the plain "Sailing" section and the other two get sections of their
        // own, so the repeated key names never collide in the file.
        Fourth = new SailingGearConfig(config, "Sailing", "Fourth gear", "ideal-wind full-sail", 3f, 18f, true);
        Fifth = new SailingGearConfig(config, "Sailing fifth gear", "Fifth gear", "ideal-wind full-sail", 15f, 120f, false);
        Reverse = new SailingGearConfig(config, "Sailing reverse gear", "Second reverse gear", "reverse", 5f, 20f, false);
    }

    internal SailingGearConfig For(SailingGear gear)
    {
        return gear switch
        {
            SailingGear.Reverse => Reverse,
            SailingGear.Fifth => Fifth,
            _ => Fourth
        };
    }
}

internal sealed class SailingGearConfig
{
    internal ConfigEntry<float> SpeedMultiplier { get; }
    internal ConfigEntry<float> AccelerationSeconds { get; }
    internal ConfigEntry<float> WaveHeight { get; }
    internal ConfigEntry<float> WaveDamageMultiplier { get; }
    internal ConfigEntry<bool> ShallowWaterFade { get; }

    internal SailingGearConfig(
        ConfigFile config,
        string section,
        string gear,
        string reference,
        float speedMultiplier,
        float waveHeight,
        bool shallowWaterFade)
    {
        // Speed is limited to 1 through 20 for every gear. BepInEx clamps values outside an
        // AcceptableValueRange, so a fifth-gear setting of 30 reads as 20.
        SpeedMultiplier = config.BindConfig(
            section,
            "SpeedMultiplier",
            speedMultiplier,
            gear + " speed relative to this ship's normal " + reference + " speed. Longship and Drakkar only; the helmsman needs Storm mead. Works in every biome and ignores wind.",
            synced: true,
            acceptableValues: new AcceptableValueRange<float>(1f, 20f));
        // Acceleration time defaults to 20 seconds for every gear, unlike the other entries whose
        // defaults come from the constructor.
        AccelerationSeconds = config.BindConfig(
            section,
            "AccelerationSeconds",
            20f,
            "Seconds to accelerate from the speed at activation to " + gear.ToLowerInvariant() + " speed on unobstructed water. Collisions still slow the ship; propulsion recovers gradually.",
            synced: true,
            acceptableValues: new AcceptableValueRange<float>(1f, 120f));
        // Zero is allowed here, unlike speed and acceleration, whose lower bound of 1 keeps them
        // positive.
        WaveHeight = config.BindConfig(
            section,
            "WaveHeight",
            waveHeight,
            "Height in metres of the wave carrying the ship in " + gear.ToLowerInvariant() + ", with no gameplay upper limit. Changes gradually, optionally fades in shallow water and settles over five seconds after disengaging. Zero disables the carrying wave.",
            synced: true,
            acceptableValues: new AcceptableValueRange<float>(0f, float.MaxValue));
        WaveDamageMultiplier = config.BindConfig(
            section,
            "WaveDamageMultiplier",
            0.1f,
            "Wave-impact damage multiplier while " + gear.ToLowerInvariant() + " is active. Does not change other damage sources or damage after disengaging.",
            synced: true,
            acceptableValues: new AcceptableValueRange<float>(0f, 1f));
        ShallowWaterFade = config.BindConfig(
            section,
            "ShallowWaterFade",
            shallowWaterFade,
            "Fade the custom carrying wave in shallow water. Disable to keep its full height near shore. Does not change native ocean waves.",
            synced: true);
    }
}
