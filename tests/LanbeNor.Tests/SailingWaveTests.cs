/*
 * Checks the wave an engaged ship raises on the ocean. It tests where and how high the surface
 * lifts around the ship, how it settles after a stop and moves to the bow in reverse, and how it
 * fades in shallow water. It also tests its own water volume and trigger, the visible mesh that
 * follows it, and the pure wave rules. Each test fixes a start time one second after construction,
 * drinks and throttles into fourth gear through the SailingTests helpers, then uses At to jump the
 * network time and run one frame before sampling the surface near the ship.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static LanbeNor.Tests.SailingTests;

namespace LanbeNor.Tests;

[Collection("Host")]
public sealed class SailingWaveTests
{
    /// <summary>
    /// The global ocean volume; raised water is read back through its surface query.
    /// </summary>
    private static WaterVolume Ocean => WaterVolume.Instances.First(volume => volume.name == "_Ocean");
    private static float Surface(float x, float z) => Ocean.GetWaterSurface(new Vector3(x, 30f, z));
    /// <summary>
    /// Reads the private wave field of the ship's StormSailing by reflection.
    /// </summary>
    private static SailingWave Wave(Ship ship) => (SailingWave)AccessTools.Field(typeof(StormSailing), "wave").GetValue(ship.GetComponent<StormSailing>());
    private readonly double start = ZNet.instance.GetTimeSeconds() + 1;

    public SailingWaveTests(HostFixture host) { }

    /// <summary>
    /// The wave updates in the frame, so the time is set first and then one frame runs.
    /// </summary>
    private void At(double seconds)
    {
        ZNet.instance.SetNetTime(start + seconds);
        EngineLoop.Frame();
    }

    private Ship Engaged(float x = 1500f)
    {
        var ship = NewShip(x: x);
        ZNet.instance.SetNetTime(start);
        Drink();
        Throttle(ship, 4);
        return ship;
    }

    [Fact]
    public void WaveRisesBehindTheShipAndFollowsIt()
    {
        var ship = Engaged();
        try
        {
            // The sample point lies 18.75 m behind the ship at z 1500. It is raised 9 m above the
            // base 30 at ten seconds and the full 18 m at twenty, and it holds there.
            At(10);
            Assert.Equal(39f, Surface(1500f, 1481.25f), 3);
            At(20);
            Assert.Equal(48f, Surface(1500f, 1481.25f), 3);
            // The raise is half at 22.5 m to the side or 18.75 m ahead of the ship; it is gone at
            // 45 m to the side or 75 m behind the sample point.
            Assert.Equal(39f, Surface(1522.5f, 1481.25f), 3);
            Assert.Equal(39f, Surface(1500f, 1518.75f), 3);
            Assert.Equal(30f, Surface(1545f, 1481.25f), 3);
            Assert.Equal(30f, Surface(1500f, 1406.25f), 3);
            At(25);
            Assert.Equal(48f, Surface(1500f, 1481.25f), 3);
            // In fifth gear with the ship moved 200 m ahead, the wave follows and reaches 69 m
            // above base ten seconds later, while the old spot lies flat.
            Throttle(ship, 1);
            ship.transform.position += new Vector3(0f, 0f, 200f);
            At(35);
            Assert.Equal(99f, Surface(1500f, 1681.25f), 3);
            Assert.Equal(30f, Surface(1500f, 1481.25f), 3);
        }
        finally { Cleanup(ship); }
    }

    [Fact]
    public void WaveSettlesAndTurnsInReverse()
    {
        var ship = Engaged();
        try
        {
            At(10);
            // Stopping at ten seconds halves the 9 m raise by 12.5 seconds and flattens it by 15.
            ship.RPC_Stop(0L);
            At(12.5);
            Assert.Equal(34.5f, Surface(1500f, 1481.25f), 3);
            At(15);
            Assert.Equal(30f, Surface(1500f, 1481.25f), 3);
            Throttle(ship, 4);
            At(35);
            ship.RPC_Stop(0L);
            // In reverse the wave moves round to the bow: 19 m to the side at 45 seconds, 20 m
            // ahead at 55, and flat 70 m behind.
            Throttle(ship, -2);
            At(45);
            Assert.Equal(49f, Surface(1481.25f, 1500f), 3);
            At(55);
            Assert.Equal(50f, Surface(1500f, 1518.75f), 3);
            Assert.Equal(30f, Surface(1500f, 1430f), 3);
            // A second stop halves the 20 m raise within 2.5 seconds.
            ship.RPC_Stop(0L);
            At(57.5);
            Assert.Equal(40f, Surface(1500f, 1518.75f), 3);
        }
        finally { Cleanup(ship); }
    }

    [Fact]
    public void ShallowWaterFadesTheWaveAndOverlapsTakeTheHigher()
    {
        var depths = Ocean.m_normalizedDepth;
        var fade = Plugin.SailingConfig.Fourth.ShallowWaterFade;
        // A uniform normalized depth of 0.625 gives ShallowFactor 0.5, so the 18 m raise at twenty
        // seconds becomes 9.
        Ocean.m_normalizedDepth = new[] { 0.625f, 0.625f, 0.625f, 0.625f };
        var ship = Engaged();
        Ship second = null;
        try
        {
            At(20);
            Assert.Equal(39f, Surface(1500f, 1481.25f), 3);
            ship.RPC_Stop(0L);
            At(25);
            // With fading turned off for fourth gear, the full 18 m returns.
            fade.Value = false;
            Throttle(ship, 4);
            At(45);
            Assert.Equal(48f, Surface(1500f, 1481.25f), 3);
            // A second engaged ship at the same spot does not stack the raise: the point still
            // reads 48.
            second = NewShip();
            Throttle(second, 4);
            At(55);
            Assert.Equal(48f, Surface(1500f, 1481.25f), 3);
        }
        finally
        {
            // Restores the ocean depths and the fade setting that other tests depend on.
            Ocean.m_normalizedDepth = depths;
            fade.Value = true;
            Cleanup(second == null ? [ship] : [ship, second]);
        }
    }

    [Fact]
    public void RaisedWaterOwnsAVolumeThatCarriesTheShipOnce()
    {
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        var ship = Engaged();
        // This ship sits where a point 30 m further out reports no water at all.
        var edge = NewShip(x: 4080f);
        Throttle(edge, 4);
        try
        {
            At(20);
            var wave = Wave(ship);
            var trigger = wave.GetComponent<BoxCollider>();
            Assert.True(trigger.isTrigger);
            Assert.Equal(new Vector3(90f, 58f, 150f), trigger.size);
            var center = new Vector3(1500f, 30f, 1481.25f);
            // The wave carries its own trigger and water volume, and the buoyancy lookup at its
            // centre sees the raised 48.
            Assert.Equal(48f, wave.GetComponent<WaterVolume>().GetWaterSurface(center), 3);
            WaterVolume found = null;
            Assert.Equal(48f, Floating.GetWaterLevel(center, ref found), 3);
            found = null;
            Assert.Equal(-10000f, Floating.GetWaterLevel(new Vector3(4110f, 30f, 1481.25f), ref found));
            Assert.Equal(0, wave.transform.childCount);
            // After stopping and settling, both the volume and the trigger are removed.
            ship.RPC_Stop(0L);
            At(25);
            At(26);
            Assert.Null(wave.GetComponent<WaterVolume>());
            Assert.Null(wave.GetComponent<BoxCollider>());
            // With an ocean offset of 1, the wave object sits at 31, and the edge ship moved 70 m
            // further out gets no water volume.
            Ocean.m_surfaceOffset = 1f;
            edge.transform.position += Vector3.right * 70f;
            At(27);
            Assert.Equal(31f, wave.transform.position.y);
            Assert.Null(Wave(edge).GetComponent<WaterVolume>());
        }
        finally
        {
            Ocean.m_surfaceOffset = 0f;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Cleanup(ship, edge);
        }
    }

    [Fact]
    public void VisualSurfaceFollowsTheRaise()
    {
        var ship = Engaged();
        try
        {
            // Two frames at 0.01 seconds build the surface with its renderer off; by one second it
            // is shown.
            At(0.01);
            At(0.01);
            var wave = Wave(ship);
            var surface = wave.transform.Find("Sysaro carrying wave surface");
            var renderer = surface.GetComponent<MeshRenderer>();
            Assert.False(renderer.enabled);
            At(1);
            Assert.True(renderer.enabled);
            At(20);
            var mesh = surface.GetComponent<MeshFilter>().sharedMesh;
            // The mesh is a 41 by 65 vertex grid with two triangles per cell.
            Assert.Equal((41 * 65, 40 * 64 * 6), (mesh.vertices.Length, mesh.triangles.Length));
            // The middle vertex, row 32 and column 20, carries the full 18 m raise, while the
            // corner sits just below zero.
            Assert.Equal(18f, mesh.vertices[32 * 41 + 20].y, 3);
            Assert.Equal(-0.015f, mesh.vertices[0].y, 3);
            // The material is its own instance but shares the ocean shader.
            var native = Ocean.m_waterSurface.sharedMaterial;
            Assert.NotSame(native, renderer.sharedMaterial);
            Assert.Same(native.shader, renderer.sharedMaterial.shader);
            // After a 90 degree turn, the middle vertex of the last row lies at x 75 half a second
            // later, so the mesh follows the heading.
            ship.transform.rotation = Quaternion.AngleAxis(90f, Vector3.up);
            At(20.5);
            Assert.Equal(75f, mesh.vertices[64 * 41 + 20].x, 3);
            ship.RPC_Stop(0L);
            At(25);
            At(26);
            // Unity's overloaded equality reports the destroyed surface as null once the wave
            // settles.
            Assert.True(surface == null);
        }
        finally { Cleanup(ship); }
    }

    [Fact]
    public void WaveRulesShapeFadeAndTransition()
    {
        // The centre gets the full peak, and the height shrinks off-centre; it reaches zero at 45
        // m to the side or 75 m behind.
        Assert.Equal(18f, SailingWaveRules.Height(0f, 0f, 18f), 4);
        Assert.Equal(4.5f, SailingWaveRules.Height(-22.5f, 37.5f, 18f), 4);
        Assert.Equal(0f, SailingWaveRules.Height(45f, 0f, 18f));
        Assert.Equal(0.5428f, SailingWaveRules.Height(40f, 0f, 18f), 4);
        Assert.Equal(0f, SailingWaveRules.Height(0f, -75f, 18f));
        // ShallowFactor is 0 up to depth 0.25, 0.5 at 0.625, and 1 from 1 upward.
        Assert.Equal((0f, 0f, 0.5f, 1f, 1f), (SailingWaveRules.ShallowFactor(0f), SailingWaveRules.ShallowFactor(0.25f),
            SailingWaveRules.ShallowFactor(0.625f), SailingWaveRules.ShallowFactor(1f), SailingWaveRules.ShallowFactor(2f)));
        // A negative third argument returns the start value and 30 returns the end; 10 gives 6 and
        // 5 gives 3.25.
        Assert.Equal(2f, SailingWaveRules.Transition(2f, 10f, -1, 20f));
        Assert.Equal(6f, SailingWaveRules.Transition(2f, 10f, 10, 20f), 4);
        Assert.Equal(3.25f, SailingWaveRules.Transition(2f, 10f, 5, 20f), 4);
        Assert.Equal(10f, SailingWaveRules.Transition(2f, 10f, 30, 20f));
        // Fade halves the 18 m peak to 9 at 2.5.
        Assert.Equal(9f, SailingWaveRules.Fade(18f, 2.5), 4);
    }
}
