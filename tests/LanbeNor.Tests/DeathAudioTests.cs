/*
 * Covers the death sound: loading the bundled death.wav, announcing the local player's death over
 * a routed RPC, and which peers play it under each audience setting. The constructor hooks
 * AudioSource.Played so every play lands in played. LocalDeath puts a recording relay in front of
 * the routed RPC, and Heard replays an announcement as seen by a given ZNet. Dispose unhooks the
 * event and restores the RPC, ZNet, audience, graphics device and dedicated flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

/// <summary>
/// Shares the host fixture and runs one at a time with the other Host tests.
/// </summary>
[Collection("Host")]
public sealed class DeathAudioTests : IDisposable
{
    /// <summary>
    /// RPC name the plugin announces on and listens to.
    /// </summary>
    private const string Rpc = "evtetia.sysaro.tweaks.death-audio";
    private readonly HostFixture host;
    private readonly List<(AudioSource Source, AudioClip Clip)> played = new();
    private readonly List<Vector3> sent = new();
    private readonly ZRoutedRpc routed = ZRoutedRpc.instance;
    private readonly ZNet net = ZNet.instance;

    public DeathAudioTests(HostFixture host)
    {
        this.host = host;
        AudioSource.Played += OnPlayed;
    }

    private void OnPlayed(AudioSource source, AudioClip clip) => played.Add((source, clip));

    public void Dispose()
    {
        AudioSource.Played -= OnPlayed;
        ZRoutedRpc.instance = routed;
        ZNet.instance = net;
        Plugin.DeathAudioConfig.Audience.Value = DeathAudioAudience.NearbyPlayers;
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        net.m_isDedicated = false;
    }

    // The local player dies; a relay in front of the game's routed rpc records what is announced.
    private void LocalDeath(bool mine = true)
    {
        bool online = ZRoutedRpc.instance != null;
        // A second ZRoutedRpc under the same name records each announced position in sent and
        // passes it to the saved instance; the finally block puts the original back.
        if (online) new ZRoutedRpc().Register<Vector3>(Rpc, (_, at) => { sent.Add(at); routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, at); });
        var local = Player.m_localPlayer;
        var dying = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
        dying.transform.position = new Vector3(7, 0, 3);
        // With mine false the dying player is not the local one, which must announce nothing.
        if (mine) Player.m_localPlayer = dying;
        // Dying twice checks that one death is announced only once.
        try { dying.OnDeath(); dying.OnDeath(); }
        finally
        {
            Object.DestroyImmediate(dying.gameObject);
            Player.m_localPlayer = local;
            ZRoutedRpc.instance = online ? routed : null;
        }
    }

    private int Heard(ZNet from, float metres)
    {
        played.Clear();
        // Making the given ZNet current lets the announcement be handled as on that peer; the
        // position is metres east of the local player.
        ZNet.instance = from;
        try { routed.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, Player.m_localPlayer.transform.position + new Vector3(metres, 0, 0)); }
        finally { ZNet.instance = net; }
        return played.Count;
    }

    [Fact]
    public void LoadsAtStartOnlyWithAGraphicsDeviceAndAFile()
    {
        var plugin = (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;
        var wav = Path.Combine(Path.GetDirectoryName(plugin.Info.Location)!, "death.wav");
        int sources = plugin.GetComponents<AudioSource>().Length;
        var mark = host.Mark();
        // With no graphics device, two frames add no AudioSource.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        var headless = new DeathAudio(plugin);
        EngineLoop.Frames(2, 0.02f);
        Assert.Equal(sources, plugin.GetComponents<AudioSource>().Length);
        headless.Dispose();
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        // With the file moved away a warning is logged, Play does nothing and no source is added;
        // the finally moves it back.
        File.Move(wav, wav + ".away");
        try
        {
            var missing = new DeathAudio(plugin);
            EngineLoop.Frames(2, 0.02f);
            Assert.Contains(host.LogSince(mark), line => line.StartsWith("Warning: Could not load bundled death.wav: "));
            // Play is private, so it is called through reflection.
            typeof(DeathAudio).GetMethod("Play", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(missing, null);
            Assert.Empty(played);
            Assert.Equal(sources, plugin.GetComponents<AudioSource>().Length);
            missing.Dispose();
        }
        finally { File.Move(wav + ".away", wav); }
    }

    [Fact]
    public void LocalPlayersDeathIsAnnouncedAndHeardOnceOnTheGuiMixer()
    {
        LocalDeath();
        // One announcement at the dying player's position, and one play of the clip named death
        // through the game's GUI mixer group.
        Assert.Equal(new[] { new Vector3(7, 0, 3) }, sent);
        var (source, clip) = Assert.Single(played);
        Assert.Equal("death", clip.name);
        Assert.Same(AudioMan.instance.m_guiMixer, source.outputAudioMixerGroup);
    }

    [Fact]
    public void OthersHearItByAudienceAndRole()
    {
        // A second ZNet acts as another peer; the original is made current again right after.
        var peer = new GameObject("peer").AddComponent<ZNet>();
        ZNet.instance = net;
        try
        {
            // A peer hears a death 50 m away but not 150 m; with the original ZNet current even
            // 150 m is heard.
            Assert.Equal(1, Heard(peer, 50f));
            Assert.Equal(0, Heard(peer, 150f));
            Assert.Equal(1, Heard(net, 150f));
            played.Clear();
            // Another player's death sends and plays nothing.
            LocalDeath(false);
            Assert.Empty(played);
            Assert.Empty(sent);
            // Under DyingPlayerOnly peers stay silent, the dying player still hears it, and
            // nothing is sent.
            Plugin.DeathAudioConfig.Audience.Value = DeathAudioAudience.DyingPlayerOnly;
            Assert.Equal(0, Heard(peer, 50f));
            played.Clear();
            LocalDeath();
            Assert.Single(played);
            Assert.Empty(sent);
            Plugin.DeathAudioConfig.Audience.Value = DeathAudioAudience.NearbyPlayers;
            played.Clear();
            // With no routed RPC the local player still hears the death.
            ZRoutedRpc.instance = null;
            LocalDeath();
            Assert.Single(played);
            ZRoutedRpc.instance = routed;
            // A dedicated server plays nothing.
            net.m_isDedicated = true;
            Assert.Equal(0, Heard(peer, 50f));
        }
        finally { Object.DestroyImmediate(peer.gameObject); }
    }

    [Fact]
    public void ShouldPlayFollowsTheAudience()
    {
        // The third argument is compared as a squared distance: 10000 is 100 squared and passes,
        // 10000.1 fails; DyingPlayerOnly plays for the dying player at any distance and never for
        // others, even at zero.
        Assert.True(DeathAudio.ShouldPlay(DeathAudioAudience.DyingPlayerOnly, true, 1e9f, 100f));
        Assert.False(DeathAudio.ShouldPlay(DeathAudioAudience.DyingPlayerOnly, false, 0f, 100f));
        Assert.True(DeathAudio.ShouldPlay(DeathAudioAudience.NearbyPlayers, false, 10000f, 100f));
        Assert.False(DeathAudio.ShouldPlay(DeathAudioAudience.NearbyPlayers, false, 10000.1f, 100f));
    }
}
