/*
 * Chooses weather near ships that are storm-sailing. When a zone's environment lookup comes back
 * empty for the local player, a ship-based choice replaces it: a fog-free copy of the game's Clear
 * environment, registered at EnvMan startup, if a nearby active ship is in fifth gear, and
 * ThunderStorm for other active ships. When the fog-free environment is newly applied, fog and
 * mist particles already emitted are cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace LanbeNor;

internal static class SailingWeather
{
    internal const string ClearEnvironment = "evtetia.sysaro.tweaks.sailing-clear";
    internal const float Radius = 100f;

    /// <summary>
    /// Checks ships within 100 units (squared distance 10000). Any active fifth-gear ship returns
    /// the clear environment at once; otherwise any active ship gives ThunderStorm, and null leaves
    /// the result empty.
    /// </summary>
    internal static string NearbyEnvironment(Vector3 position)
    {
        string stormy = null;
        foreach (IMonoUpdater updater in Ship.Instances)
        {
            if (updater is not Ship ship || ship == null) continue;
            if ((ship.transform.position - position).sqrMagnitude > 10000f) continue;
            StormSailing sailing = ship.GetComponent<StormSailing>();
            if (sailing == null || !sailing.Active) continue;
            if (sailing.Gear == SailingGear.Fifth) return ClearEnvironment;
            stormy = "ThunderStorm";
        }
        return stormy;
    }

    [HarmonyPatch(typeof(EnvMan), "Awake")]
    private static class RegisterClearWeather
    {
        private static void Postfix(EnvMan __instance)
        {
            // The clone keeps the Clear settings and differs only in name, default flag, fog
            // densities and the FogClouds particle system.
            EnvSetup clear = __instance.m_environments.Find(environment => environment.m_name == "Clear");
            if (clear == null)
            {
                Plugin.Log.LogError("Could not register fog-free sailing weather: native Clear environment missing.");
                return;
            }

            EnvSetup quiet = clear.Clone();
            quiet.m_name = ClearEnvironment;
            quiet.m_default = false;
            quiet.m_fogDensityDay = quiet.m_fogDensityNight = quiet.m_fogDensityMorning = quiet.m_fogDensityEvening = 0f;
            quiet.m_psystems = clear.m_psystems?.Where(system => system != null && system.name != "FogClouds")
                .ToArray();
            __instance.AppendEnvironment(quiet);
        }
    }

    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    private static class ClearWeatherFog
    {
        // Only newly applied systems need clearing.
        private static void Prefix(EnvSetup env, GameObject[] ___m_currentPSystems, out bool __state)
            => __state = env.m_name == ClearEnvironment && ___m_currentPSystems != env.m_psystems;

        /// <summary>
        /// Clears fog and mist systems from every environment, so particles already in flight
        /// vanish when the fog-free environment takes over.
        /// </summary>
        private static void Postfix(EnvMan __instance, bool __state)
        {
            if (!__state) return;
            IEnumerable<GameObject> fogEffects = __instance.m_environments
                .SelectMany(environment => environment.m_psystems ?? Array.Empty<GameObject>()).Distinct();
            foreach (GameObject system in fogEffects)
                if (system != null && system.name is "FogClouds" or "GroundMist" or "OceanMist")
                {
                    foreach (ParticleSystem particle in system.GetComponentsInChildren<ParticleSystem>(true))
                        particle.Clear();
                    foreach (MistEmitter mist in system.GetComponentsInChildren<MistEmitter>(true))
                        if (mist.m_psystem != null) mist.m_psystem.Clear();
                }
        }
    }

    [HarmonyPatch(typeof(EnvZone), nameof(EnvZone.GetEnvironment))]
    private static class NearbyWeather
    {
        // A zone's own environment takes precedence; only an empty result is replaced.
        private static void Postfix(ref string __result)
        {
            Player player = Player.m_localPlayer;
            if (string.IsNullOrEmpty(__result) && player != null && !player.InIntro() && !player.InInterior())
                __result = NearbyEnvironment(player.transform.position);
        }
    }
}
