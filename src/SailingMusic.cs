/*
 * Plays one looping 3D sailing track per ship and mutes native background music while any such
 * track is audible nearby. SailingMusic lists the bundled Ogg files once. Tick takes a ship and
 * whether its gear is active, adds an AudioSource on first activation, and picks a track from the
 * StormSailing engagement value. It then fades through SailingMusicState and swaps clips only
 * while silent. Clips stream in through a coroutine run on the plugin, which Release, Remove and
 * Dispose stop before freeing the clip. A Harmony postfix on MusicMan.UpdateMusic zeroes the music
 * source volume whenever AudibleAt finds a playing ship within 100 units of the listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace LanbeNor;

/// <summary>
/// Three-second fade-in and two-second fade-out state for one ship's sailing music.
/// Native music is only attenuated while the resulting state is audible.
/// </summary>
internal readonly struct SailingMusicState
{
    internal float Gain { get; }
    internal bool Playing { get; }

    private SailingMusicState(float gain, bool playing)
    {
        Gain = gain;
        Playing = playing;
    }

    internal SailingMusicState Advance(bool active, float dt)
    {
        // Negative dt counts as zero. Example: active at gain 0.5 with dt 0.3 adds 0.1 to reach
        // 0.6, while inactive the same dt removes 0.15.
        float progress = Math.Max(0f, dt) / (active ? 3f : 2f);
        float gain = active
            ? Math.Min(1f, Gain + progress)
            : Math.Max(0f, Gain - progress);
        // Playing stays true during a fade-out, so the source keeps sounding until gain reaches
        // zero.
        return new SailingMusicState(gain, active || gain > 0f);
    }
}

/// <summary>
/// Vanilla-compatible sailing music for steerable ships. One independent source
/// is attached to each ship; clips are streamed from bundled Ogg files by each
/// client and shuffled deterministically from the shared engagement time.
/// </summary>
internal sealed class SailingMusic : IDisposable
{
    private readonly Plugin plugin;
    private readonly bool outputAvailable;
    private bool missingMixerReported;
    private bool disposed;
    private readonly Dictionary<Ship, Playback> sources = new();
    private readonly string[] tracks = Array.Empty<string>();

    internal SailingMusic(Plugin plugin)
    {
        this.plugin = plugin;
        // With a null graphics device, outputAvailable stays false, which turns off all playback
        // and the missing-music warnings.
        outputAvailable = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
        try
        {
            string directory = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "music");
            tracks = Directory.GetFiles(directory, "*.ogg");
            // Ordinal sorting gives the same order on every client that has the same bundled
            // files, so a shared index picks the same file everywhere.
            Array.Sort(tracks, StringComparer.Ordinal);
            if (tracks.Length == 0 && outputAvailable)
            {
                Plugin.Log.LogWarning("No bundled sailing music found in " + directory);
            }
        }
        catch (Exception ex)
        {
            if (outputAvailable) Plugin.Log.LogWarning("Could not find sailing music: " + ex.Message);
        }
    }

    private sealed class Playback
    {
        internal AudioSource Source { get; }
        /// <summary>
        /// -1 means no engagement, the same value Tick uses while the gear is inactive.
        /// </summary>
        internal long Engagement { get; set; } = -1L;
        internal SailingMusicState State { get; set; }
        internal string DesiredTrack { get; set; }
        internal string Track { get; set; }
        internal AudioClip Clip { get; set; }
        internal UnityWebRequest Request { get; set; }
        internal Coroutine Loading { get; set; }

        internal Playback(AudioSource source) => Source = source;
    }

    internal static int TrackIndex(long engagement, int count)
    {
        if (count <= 0) return -1;
        // Folding the high and low 32 bits into the seed lets the whole engagement value affect
        // the choice, and the same engagement and count always yield the same index.
        int seed = unchecked((int)engagement ^ (int)(engagement >> 32));
        return new System.Random(seed).Next(count);
    }

    private IEnumerator LoadClip(Playback playback, string path)
    {
        using UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path), AudioType.VORBIS);
        ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
        playback.Request = request;
        yield return request.SendWebRequest();
        try
        {
            // While awaiting, the desired track or the owned request may have changed, so a stale
            // result is dropped instead of replacing the current clip.
            if (disposed || playback.Request != request || playback.Track != path
                || playback.DesiredTrack != path || playback.Source == null)
            {
                yield break;
            }
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("Could not load sailing track " + Path.GetFileName(path) + ": " + request.error);
                yield break;
            }
            playback.Clip = DownloadHandlerAudioClip.GetContent(request);
            playback.Source.clip = playback.Clip;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not decode sailing track " + Path.GetFileName(path) + ": " + ex.Message);
        }
        finally
        {
            // Only the request still owned by this playback clears its fields, so a newer load
            // started in the meantime keeps its handles.
            if (playback.Request == request)
            {
                playback.Request = null;
                playback.Loading = null;
            }
        }
    }

    internal void Tick(Ship ship, bool active, float dt)
    {
        if (disposed || !outputAvailable || tracks.Length == 0 || AudioMan.instance == null
            || AudioMan.instance.m_masterMixer == null || ship == null)
        {
            return;
        }
        if (!sources.TryGetValue(ship, out Playback playback))
        {
            // Inactive ships get no source, so sources only holds ships that have been active at
            // least once.
            if (!active) return;
            AudioMixerGroup sfx = Array.Find(
                AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX"),
                group => group.name == "SFX");
            if (sfx == null)
            {
                if (!missingMixerReported)
                {
                    Plugin.Log.LogWarning("Could not find the native SFX mixer for sailing audio.");
                    missingMixerReported = true;
                }
                return;
            }
            AudioSource source = ship.gameObject.AddComponent<AudioSource>();
            source.outputAudioMixerGroup = sfx;
            source.playOnAwake = false;
            source.loop = true;
            // Full 3D with linear rolloff gives full volume within 12 units and silence past 100,
            // the same radius AudibleAt uses for ducking.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 12f;
            source.maxDistance = 100f;
            source.dopplerLevel = 0f;
            source.bypassReverbZones = true;
            source.volume = 0f;
            playback = new Playback(source);
            sources.Add(ship, playback);
        }
        // While active, the engagement comes from the ship's StormSailing component and seeds the
        // track choice.
        long engagement = active ? ship.GetComponent<StormSailing>().Engagement : -1L;
        if (engagement != playback.Engagement)
        {
            playback.Engagement = engagement;
            int index = active ? TrackIndex(engagement, tracks.Length) : -1;
            playback.DesiredTrack = index >= 0 ? tracks[index] : null;
            // With nothing loaded or loading, Track is cleared, so the mismatch check below starts
            // a fresh load even if an earlier load of the same file failed.
            if (playback.Clip == null && playback.Loading == null) playback.Track = null;
        }
        SailingMusicState previous = playback.State;
        // Fading in needs a loaded clip for the desired track, so a track change first fades the
        // old clip to silence.
        playback.State = playback.State.Advance(
            active && playback.Clip != null && playback.Track == playback.DesiredTrack,
            dt);
        AudioSource current = playback.Source;
        current.volume = playback.State.Gain;
        // Play and Stop run only on a change of Playing, so volume changes alone never restart the
        // clip.
        if (!previous.Playing && playback.State.Playing) current.Play();
        else if (previous.Playing && !playback.State.Playing) current.Stop();

        // Clips are swapped only when silent: Release frees the old clip and resets the state,
        // then a load starts for the desired track.
        if (!playback.State.Playing && playback.Track != playback.DesiredTrack)
        {
            Release(playback);
            if (playback.DesiredTrack != null)
            {
                playback.Track = playback.DesiredTrack;
                try
                {
                    playback.Loading = plugin.StartCoroutine(LoadClip(playback, playback.Track));
                }
                catch (Exception ex)
                {
                    playback.Request?.Dispose();
                    playback.Request = null;
                    playback.Loading = null;
                    Plugin.Log.LogWarning("Could not start sailing music: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Native background music is ducked by the measured distance between a
    /// playing ship source and the listener.
    /// </summary>
    internal bool AudibleAt(Vector3 position)
    {
        if (disposed || !outputAvailable || AudioMan.instance == null
            || AudioMan.instance.m_masterMixer == null || AudioMan.GetSFXVolume() <= 0f)
        {
            return false;
        }

        foreach (var item in sources)
        {
            Playback playback = item.Value;
            // Every condition must hold for a single source. The squared distance avoids a square
            // root: a ship 80 units away gives 6400, below 10000, so music is ducked.
            if (item.Key != null && playback.Source != null && playback.Source.isActiveAndEnabled
                && playback.Clip != null && playback.State.Playing && playback.State.Gain > 0f
                && (item.Key.transform.position - position).sqrMagnitude < 100f * 100f)
            {
                return true;
            }
        }
        return false;
    }

    private void Release(Playback playback)
    {
        if (playback.Loading != null)
        {
            plugin.StopCoroutine(playback.Loading);
            playback.Loading = null;
        }
        playback.Request?.Dispose();
        playback.Request = null;
        if (playback.Source != null)
        {
            playback.Source.Stop();
            playback.Source.clip = null;
        }
        if (playback.Clip != null)
        {
            UnityEngine.Object.Destroy(playback.Clip);
            playback.Clip = null;
        }
        playback.Track = null;
        // The default state has zero gain and Playing false, so the next fade starts from silence.
        playback.State = default;
    }

    internal void Remove(Ship ship)
    {
        if (sources.TryGetValue(ship, out Playback playback))
        {
            Release(playback);
            if (playback.Source != null) UnityEngine.Object.Destroy(playback.Source);
            sources.Remove(ship);
        }
    }

    public void Dispose()
    {
        // Setting disposed first makes any coroutine that resumes later discard its result.
        disposed = true;
        foreach (Playback playback in sources.Values)
        {
            Release(playback);
            if (playback.Source != null) UnityEngine.Object.Destroy(playback.Source);
        }
        sources.Clear();
    }
}

[HarmonyPatch(typeof(MusicMan), nameof(MusicMan.UpdateMusic))]
internal static class SailingMusicDucking
{
    private static void Postfix(AudioSource ___m_musicSource)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
            || ___m_musicSource == null
            || AudioMan.instance == null
            || Plugin.SailingMusic == null)
        {
            return;
        }
        AudioListener listener = AudioMan.instance.GetActiveAudioListener();
        if (listener != null && Plugin.SailingMusic.AudibleAt(listener.transform.position))
        {
            // As a postfix, this overrides whatever volume UpdateMusic has just set.
            ___m_musicSource.volume = 0f;
        }
    }
}
