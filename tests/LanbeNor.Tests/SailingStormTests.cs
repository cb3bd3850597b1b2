/*
 * Checks what a ship brings once the helmsman has drunk Storm mead and pressed forward past the
 * usual gears. This covers storm or fog-free weather near the ship, a storm object with lightning
 * and thunder, the HUD throttle arrow, and sailing music that replaces the game's music. Engage
 * sets up the ship through the SailingTests helpers and Done removes it. Device switches the
 * reported graphics device between Vulkan and none to model a headless server. The timing
 * assertions count frames, which the lightning test treats as 0.02 s each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

[Collection("Host")]
public sealed class SailingStormTests
{
    private readonly HostFixture host;
    public SailingStormTests(HostFixture host) => this.host = host;

    static Player Me => Player.m_localPlayer;
    static string Weather() => EnvZone.GetEnvironment();
    static void Device(bool on) => SystemInfo.graphicsDeviceType = on ? UnityEngine.Rendering.GraphicsDeviceType.Vulkan : UnityEngine.Rendering.GraphicsDeviceType.Null;
    static void Frame(int count = 1) => EngineLoop.Frames(count);
    /// <summary>
    /// Always at y 30, the height at which the lightning test expects strikes on open water to
    /// land.
    /// </summary>
    static Vector3 Sea(float dx) => new(Me.transform.position.x + dx, 30f, Me.transform.position.z);

    // Drinks Storm mead, takes the helm of a new VikingShip and presses forward (4 presses engage Fourth).
    static Ship Engage(Vector3 at, int forwards = 4)
    {
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 10);
        SailingTests.Drink();
        var ship = SailingTests.NewShip();
        ship.transform.position = at;
        SailingTests.Throttle(ship, forwards);
        return ship;
    }

    static void Done(params Ship[] ships) => SailingTests.Cleanup(ships);

    [Fact]
    public void EngagedShipsBringStormOrFogFreeWeatherNearby()
    {
        var env = EnvMan.instance;
        // The registered fog-free environment has zero fog in all four periods and keeps only the
        // GroundMist and OceanMist particle systems.
        var q = env.m_environments.Single(e => e.m_name == SailingWeather.ClearEnvironment);
        Assert.Equal((0f, "GroundMist,OceanMist"), (q.m_fogDensityDay + q.m_fogDensityNight + q.m_fogDensityMorning + q.m_fogDensityEvening, string.Join(",", q.m_psystems.Select(p => p.name))));
        var mark = host.Mark();
        // A fresh EnvMan that lacks the native Clear environment logs the registration failure,
        // and the real instance is put back right after.
        Object.DestroyImmediate(new GameObject("bare", typeof(EnvMan)));
        EnvMan.instance = env;
        Assert.Contains(host.LogSince(mark), l => l.EndsWith("Could not register fog-free sailing weather: native Clear environment missing."));
        Ship fourth = null, fifth = null;
        MistEmitter mist = null;
        try
        {
            Assert.Null(Weather());
            fourth = Engage(Sea(20));
            Assert.Equal("ThunderStorm", Weather());
            // The storm reaches a ship 20 units away but not one 150 units away.
            fourth.transform.position = Sea(150);
            Assert.Null(Weather());
            fourth.transform.position = Sea(20);
            // A fifth-gear ship nearby brings the fog-free Clear environment instead. It also
            // clears particles already emitted by the first environment's systems and by the mist
            // emitter's replaced particle system.
            fifth = Engage(Sea(-20), 5);
            var fog = env.m_environments[0].m_psystems.Select(p => p.GetComponentInChildren<ParticleSystem>(true)).ToList();
            mist = env.m_environments[0].m_psystems[2].GetComponent<MistEmitter>();
            mist.m_psystem = new GameObject("mist").AddComponent<ParticleSystem>();
            fog.Add(mist.m_psystem);
            fog.ForEach(p => p.Emit(10));
            Frame();
            Assert.Equal(SailingWeather.ClearEnvironment, Weather());
            Assert.All(fog, p => Assert.Equal(0, p.particleCount));
            // Intro mode, a height of 3100 units above both player and ship, and a real EnvZone's
            // own environment each override the sailing weather.
            Me.SetIntro(true);
            Assert.Null(Weather());
            Me.SetIntro(false);
            // Only the player comes back down, so the fifth-gear ship stays 3100 up and out of
            // range for the rest of the test. Stopping fourth then leaves no weather until two
            // reverse presses bring the storm back.
            var up = Vector3.up * 3100f;
            (Me.transform.position, fifth.transform.position) = (Me.transform.position + up, fifth.transform.position + up);
            try { Assert.Null(Weather()); } finally { Me.transform.position -= up; }
            var zone = new GameObject("zone", typeof(BoxCollider), typeof(EnvZone)).GetComponent<EnvZone>();
            (zone.transform.position, zone.m_environment) = (Me.transform.position, "Misty");
            try { Assert.Equal("Misty", Weather()); }
            finally { Object.DestroyImmediate(zone.gameObject); }
            fourth.RPC_Stop(0);
            Assert.Null(Weather());
            SailingTests.Throttle(fourth, -2);
            Assert.Equal("ThunderStorm", Weather());
        }
        finally { Me.SetIntro(false); if (mist) { Object.DestroyImmediate(mist.m_psystem.gameObject); mist.m_psystem = mist.GetComponentInChildren<ParticleSystem>(true); } Done(fourth, fifth); }
    }

    [Fact]
    public void EngagedShipCarriesAStormThatStrikesAndThunders()
    {
        // Records every AudioSource play with the time it happened, so thunder can be matched to
        // strikes.
        var claps = new List<(AudioSource source, AudioClip clip, float at)>();
        Action<AudioSource, AudioClip> listen = (source, clip) => claps.Add((source, clip, Time.time));
        var ship = Engage(Sea(0));
        AudioSource.Played += listen;
        try
        {
            Frame();
            var storm = ship.transform.Find("Sysaro sailing storm");
            var lightning = storm.Find("Thor sailing lightning");
            Assert.True(lightning.GetComponent<ParticleSystem>().isPlaying);
            Assert.Equal(ship.m_mastObject.transform.position, lightning.position);
            var bolt = storm.GetComponentInChildren<LineRenderer>(true);
            var flash = storm.GetComponentInChildren<Light>(true);
            var solid = ship.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToList();
            float start = Time.time;
            var strikes = new List<float>();
            var lit = 0;
            // Runs for at least 8 s and then until the current flash ends. It counts lit frames
            // and records a strike on each frame where the flash turns on.
            while (Time.time < start + 8f || flash.enabled)
            {
                bool was = flash.enabled;
                Frame();
                lit += flash.enabled ? 1 : 0;
                if (!flash.enabled || was) continue;
                strikes.Add(Time.time - start);
                Vector3 foot = storm.TransformPoint(bolt.GetPosition(0));
                // Each bolt has 19 points and rises 45 units from its foot.
                Assert.Equal((19, 45f), (bolt.positionCount, storm.TransformPoint(bolt.GetPosition(18)).y - foot.y));
                float away = solid.Min(c => Vector3.Distance(foot, c.ClosestPoint(foot)));
                // A bolt lands either on the ship's solid colliders, or 5 to 15 units off them on
                // the water at y 30.
                Assert.True(away < 0.01f || away >= 5f && away <= 15f && foot.y == 30f, foot.ToString());
            }
            // 11 more frames, 0.22 s, let the last thunder play, since it is due 0.2 s after its
            // strike.
            Frame(11);
            // The first strike comes about 0.8 s after engaging, and later ones come about 3 to 6
            // s apart. Flashes average 0.15 to 0.19 s at 0.02 s per lit frame.
            Assert.InRange(strikes[0], 0.79f, 0.83f);
            Assert.True(strikes.Count > 1);
            Assert.All(strikes.Zip(strikes.Skip(1)), pair => Assert.InRange(pair.Second - pair.First, 2.99f, 6.03f));
            Assert.InRange(lit * 0.02f / strikes.Count, 0.15f, 0.19f);
            var thunder = claps.Where(t => t.source.transform.parent == storm).ToList();
            Assert.Equal(strikes.Count, thunder.Count);
            // Each thunder plays from a source under the storm, within a frame of 0.2 s after its
            // strike, using a thunder clip on the ambient mixer.
            Assert.All(thunder.Zip(strikes), t => Assert.Equal((true, true, AudioMan.instance.m_ambientMixer),
                (Math.Abs(t.First.at - start - t.Second - 0.2f) < 0.021f, t.First.clip.name.StartsWith("thunder"), t.First.source.outputAudioMixerGroup)));
            ship.RPC_Stop(0);
            Frame();
            Assert.False(storm.gameObject.activeSelf);
            Assert.Null(storm.Find("Thor sailing lightning"));
        }
        finally { AudioSource.Played -= listen; Done(ship); }
    }

    [Fact]
    public void StormFailsOnceWithoutNativeLightningAndHeadlessServersMakeNone()
    {
        // Non-convex mesh colliders make storm creation fail with one logged error over three
        // frames, and a null graphics device makes no storm and logs nothing. In both cases the
        // ship stays in Fourth.
        var cases = new (Action<Ship> breakIt, Action restore)[]
        {
            (s => Array.ForEach(s.GetComponentsInChildren<MeshCollider>(), c => c.convex = false), () => { }),
            (s => Device(false), () => Device(true)),
        };
        for (int i = 0; i < cases.Length; i++)
        {
            var mark = host.Mark();
            var ship = Engage(Sea(0));
            try
            {
                cases[i].breakIt(ship);
                Frame(3);
                Assert.Equal(i == 0 ? 1 : 0, host.LogSince(mark).Count(l => l.Contains("Could not create sailing storm: ")));
                Assert.Null(ship.transform.Find("Sysaro sailing storm"));
                Assert.Equal(SailingGear.Fourth, ship.GetComponent<StormSailing>().Gear);
            }
            finally { cases[i].restore(); Done(ship); }
        }
    }

    [Fact]
    public void ThrottleHudShowsOneArrowForTheEngagedGear()
    {
        var hud = Hud.instance;
        // Removes any SailingHud left by an earlier test so the first check finds none.
        if (hud.GetComponent<SailingHud>() is SailingHud old) Object.DestroyImmediate(old);
        string Shown(Action act)
        {
            act();
            Frame();
            return string.Join(",", hud.GetComponentsInChildren<Image>(true).Where(a => a.name.StartsWith("Sysaro") && a.gameObject.activeSelf)
                .Select(a => a.name + "@" + a.rectTransform.anchoredPosition.y));
        }
        // Three presses leave the ship below Fourth, where no arrow shows and no SailingHud exists
        // yet.
        var ship = Engage(Sea(0), 3);
        try
        {
            Assert.Equal("", Shown(() => { }));
            Assert.Null(hud.GetComponent<SailingHud>());
            // The arrows sit at y 80 for Fourth, 100 for Fifth and -40 for second reverse. Hiding
            // the HUD root hides them, and a forward press out of second reverse shows none.
            Assert.Equal("Sysaro fourth throttle@80", Shown(() => ship.RPC_Forward(0)));
            Assert.Equal("Sysaro fifth throttle@100", Shown(() => ship.RPC_Forward(0)));
            Assert.Equal("", Shown(() => hud.m_rootObject.SetActive(false)));
            hud.m_rootObject.SetActive(true);
            Assert.Equal("Sysaro second reverse throttle@-40", Shown(() => { ship.RPC_Stop(0); ship.RPC_Backward(0); ship.RPC_Backward(0); }));
            Assert.Equal("", Shown(() => ship.RPC_Forward(0)));
        }
        finally { hud.m_rootObject.SetActive(true); Done(ship); }
    }

    [Fact]
    public void EngagedShipPlaysSailingMusicAndMutesTheGameMusic()
    {
        var game = MusicMan.instance.GetComponent<AudioSource>();
        var listener = AudioMan.instance.GetActiveAudioListener().transform.position;
        // Placed 50 units from the listener, inside the music source's 100-unit range.
        var ship = Engage(new Vector3(listener.x, 30f, listener.z + 50f));
        try
        {
            // Waits up to ten frames for the ship's AudioSource to start playing.
            for (int i = 0; i < 10 && ship.GetComponent<AudioSource>()?.isPlaying != true; i++) Frame();
            var music = ship.GetComponent<AudioSource>();
            Assert.Equal(("silence", "SFX", 1f, AudioRolloffMode.Linear, 12f, 100f, true),
                (music.clip.name, music.outputAudioMixerGroup.name, music.spatialBlend, music.rolloffMode, music.minDistance, music.maxDistance, music.loop));
            // About 1.5 s in, the sailing music is half up and the game music is muted, and by
            // about 3 s the sailing music is at full volume.
            Frame(74);
            Assert.Equal((0.5f, 0f), (MathF.Round(music.volume, 2), game.volume));
            Frame(76);
            Assert.Equal(1f, music.volume);
            // Moving 100 units farther puts the ship 150 away, beyond the 100-unit max distance,
            // and the game music returns to master volume.
            ship.transform.position += Vector3.forward * 100f;
            Frame();
            Assert.Equal(MusicMan.m_masterMusicVolume, game.volume);
            ship.transform.position -= Vector3.forward * 100f;
            // After stopping, the game music stays muted 1 s into the fade-out and returns once
            // the sailing music stops, after about 2 s.
            ship.RPC_Stop(0);
            Frame(50);
            Assert.Equal(0f, game.volume);
            Frame(52);
            Assert.Equal((false, MusicMan.m_masterMusicVolume), (music.isPlaying, game.volume));
        }
        finally { Done(ship); }
    }

    [Fact]
    public void MusicFadesPicksStablyAndStaysSilentWithoutTracksOrDevice()
    {
        // 1.5 s while engaged gives 0.5, so the fade-in takes 3 s. From full volume, 1 s
        // disengaged gives 0.5, so the fade-out takes 2 s. A negative step leaves the gain
        // unchanged.
        var half = default(SailingMusicState).Advance(true, 1.5f);
        var fading = half.Advance(true, 3f).Advance(false, 1f);
        var done = fading.Advance(false, 2f);
        Assert.Equal((0.5f, true, 0.5f, true, 0.5f, 0f, false), (half.Gain, half.Playing, fading.Gain, fading.Playing, fading.Advance(false, -1f).Gain, done.Gain, done.Playing));
        // The same seed and count always pick the same track, within 0 to 6, and with no tracks
        // the index is -1.
        int pick = SailingMusic.TrackIndex(123456789012L, 7);
        Assert.Equal((pick, true, -1), (SailingMusic.TrackIndex(123456789012L, 7), pick is >= 0 and < 7, SailingMusic.TrackIndex(5L, 0)));

        var plugin = (Plugin)Chainloader.PluginInfos[Plugin.Guid].Instance;
        var track = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "music", "silence.ogg");
        var ship = Object.Instantiate(ZNetScene.instance.GetPrefab("VikingShip"), Sea(0), Quaternion.identity).GetComponent<Ship>();
        try
        {
            // Neither the headless instance nor the one without tracks leaves an AudioSource on
            // the ship.
            Device(false);
            using (var headless = new SailingMusic(plugin)) headless.Tick(ship, true, 0.1f);
            Device(true);
            // Hiding the only bundled track makes the constructor log a single warning that names
            // the music folder.
            File.Move(track, track + ".off");
            var mark = host.Mark();
            new SailingMusic(plugin).Dispose();
            Assert.Equal((null, "Warning: No bundled sailing music found in " + Path.GetDirectoryName(track)), (ship.GetComponent<AudioSource>(), host.LogSince(mark).Single()));
        }
        finally { Device(true); if (File.Exists(track + ".off")) File.Move(track + ".off", track); Done(ship); }
    }
}
