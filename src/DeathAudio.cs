/*
 * Plays a bundled death sound when the local player dies, either for that player alone or for
 * everyone within a radius. The constructor starts a coroutine that loads death.wav from the
 * plugin's folder into a clip and a 2D audio source. A Player.OnDeath prefix and postfix detect
 * this client's own alive-to-dead change and hand the position to NotifyDeath. NotifyDeath either
 * plays locally or broadcasts a routed RPC registered at Game.Start, and each receiver filters it
 * through ShouldPlay. Dispose stops loading and frees the clip and source.
 */
using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace LanbeNor;
internal sealed class DeathAudio : IDisposable
{
    private const string RpcName = "evtetia.sysaro.tweaks.death-audio";

    private readonly Plugin plugin;
    private AudioClip clip;
    private AudioSource source;
    private UnityWebRequest request;
    private Coroutine loading;
    private bool disposed;

    internal DeathAudio(Plugin plugin)
    {
        this.plugin = plugin;
        try
        {
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                // Do not load audio on a headless dedicated server.
                loading = plugin.StartCoroutine(LoadClip());
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Could not load death audio: " + exception.Message);
        }
    }

    /// <summary>
    /// Squared distances are compared so no square root is needed: radius 100 gives a threshold of
    /// 10000, so a player 60 m away (3600) hears it. The dying player always passes, whatever the
    /// audience.
    /// </summary>
    internal static bool ShouldPlay(
        DeathAudioAudience audience,
        bool isDyingPlayer,
        float squaredDistance,
        float radius)
    {
        return isDyingPlayer ||
            (audience == DeathAudioAudience.NearbyPlayers &&
                squaredDistance <= radius * radius);
    }

    private IEnumerator LoadClip()
    {
        string path = Path.Combine(Path.GetDirectoryName(
            plugin.Info.Location), "death.wav");
        UnityWebRequest loadedRequest = UnityWebRequestMultimedia
            .GetAudioClip(new Uri(path), AudioType.WAV);
        try
        {
            // The pending request is kept in a field so Dispose can release it if teardown happens
            // mid-download; it is cleared once the request completes.
            request = loadedRequest;
            yield return loadedRequest.SendWebRequest();
            request = null;
            try
            {
                if (loadedRequest.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning(
                        "Could not load bundled death.wav: " +
                        loadedRequest.error);
                }
                else if (!disposed)
                {
                    // Skipped after Dispose, so no clip or source is created on a torn-down
                    // plugin.
                    clip = DownloadHandlerAudioClip.GetContent(loadedRequest);
                    source = plugin.gameObject.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    // A spatial blend of 0 makes playback 2D, so the volume does not depend on
                    // position.
                    source.spatialBlend = 0;
                }
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    "Could not decode death audio: " + exception.Message);
            }
        }
        finally
        {
            loadedRequest?.Dispose();
        }
    }

    private void Play()
    {
        try
        {
            if (disposed || clip == null || source == null ||
                AudioMan.instance == null)
            {
                return;
            }

            // The GUI mixer group is assigned on each play rather than at load, because AudioMan
            // may not exist yet when the source is created.
            source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            source.PlayOneShot(clip);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Could not play death audio: " + exception.Message);
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class RegisterNotification
    {
        private static void Postfix()
        {
            try
            {
                ZRoutedRpc.instance.Register<Vector3>(
                    RpcName, Plugin.DeathAudio.ReceiveDeath);
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning(
                    "Could not register death audio: " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class AcceptedDeath
    {
        private static void Prefix(
            Player __instance,
            out Vector3? __state)
        {
            // Harmony passes __state from this prefix to the postfix; null means no sound.
            __state = null;
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only an owned, still-living local player is recorded, and the postfix also requires
            // IsDead afterwards. A death call that leaves the player alive, or that repeats on a
            // player who is already dead, therefore plays nothing.
            if (view != null && view.IsValid() && view.IsOwner() &&
                !__instance.IsDead())
            {
                __state = __instance.transform.position;
            }
        }

        private static void Postfix(Player __instance, Vector3? __state)
        {
            if (__state != null && __instance.IsDead())
            {
                Plugin.DeathAudio.NotifyDeath(__state.Value);
            }
        }
    }
    private void NotifyDeath(Vector3 position)
    {
        try
        {
            // With DyingPlayerOnly, or when no routed RPC instance exists, the sound plays
            // straight away without a broadcast.
            if (Plugin.DeathAudioConfig.Audience.Value ==
                    DeathAudioAudience.DyingPlayerOnly ||
                ZRoutedRpc.instance == null)
            {
                Play();
                return;
            }

            // The death position is broadcast to everybody; each receiver decides by distance.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody,
                RpcName,
                position);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Could not announce death audio: " + exception.Message);
        }
    }
    private void ReceiveDeath(long sender, Vector3 position)
    {
        try
        {
            Player local = Player.m_localPlayer;
            if (disposed || ZNet.instance == null ||
                ZNet.instance.IsDedicated() || local == null)
            {
                return;
            }

            // A sender matching this peer's UID identifies the dying player's own client, which
            // always plays.
            bool isDyingPlayer = sender == ZNet.GetUID();
            if (ShouldPlay(
                    Plugin.DeathAudioConfig.Audience.Value,
                    isDyingPlayer,
                    (local.transform.position - position).sqrMagnitude,
                    Plugin.DeathAudioConfig.Radius.Value))
            {
                Play();
            }
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning(
                "Could not receive death audio: " + exception.Message);
        }
    }

    public void Dispose()
    {
        // The flag is set first, so a coroutine step or call arriving later returns without
        // creating or playing audio.
        disposed = true;
        if (loading != null)
        {
            plugin.StopCoroutine(loading);
        }
        request?.Dispose();
        request = null;
        if (source != null)
        {
            UnityEngine.Object.Destroy(source);
        }
        if (clip != null)
        {
            UnityEngine.Object.Destroy(clip);
        }
    }
}
