/*
 * Binds the death sound audience and radius. The radius matters only for NearbyPlayers and may be
 * any value from zero up, with no practical upper bound.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor;
internal sealed class DeathAudioConfig
{
    internal ConfigEntry<DeathAudioAudience> Audience { get; }
    internal ConfigEntry<float> Radius { get; }

    internal DeathAudioConfig(ConfigFile config)
    {
        Audience = config.BindConfig(
            "Death audio",
            "Audience",
            DeathAudioAudience.NearbyPlayers,
            "Play the bundled death sound only for the dying player, or also for nearby players.");
        Radius = config.BindConfig(
            "Death audio",
            "Radius",
            100f,
            "Distance in metres from the death position for NearbyPlayers. The dying player always hears the sound.",
            acceptableValues: new AcceptableValueRange<float>(
                0f,
                float.MaxValue));
    }
}
