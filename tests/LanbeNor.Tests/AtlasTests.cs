/*
 * Exercises the atlas that no-map play uses in place of the game's map. Reading an old enough
 * cartography table saves a region to the local player's custom data and opens the large map
 * showing only saved regions. The tests change shared game state: the no-map flag, network time,
 * world UID, player position, and map mode and zoom. The constructor snapshots this state, Dispose
 * restores it, and every created object goes into made so it can be destroyed. Table places a
 * table, runs a frame so it starts, then moves the clock on; the helpers read the fog texture,
 * overlay objects and saved regions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

/// <summary>
/// Tests in the Host collection share one HostFixture and xunit runs them one at a time, which
/// these tests need because they change global statics.
/// </summary>
[Collection("Host")]
public sealed class AtlasTests : IDisposable
{
    /// <summary>
    /// Expected centre message for a table younger than the minimum age, which is one day unless a
    /// test lowers it.
    /// </summary>
    private const string Charting = "Table is still charting. Return after 1 game days.";
    /// <summary>
    /// Lets a test set the private dead flag, so the Map key can be checked while the player is
    /// dead.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, bool> Dead = AccessTools.FieldRefAccess<Character, bool>("m_dead");
    /// <summary>
    /// Custom-data key prefix; the world UID is appended, so each character keeps one atlas per
    /// world.
    /// </summary>
    private const string Prefix = "evtetia.sysaro.tweaks.atlas.v1.";
    private readonly HostFixture host;
    private readonly List<Object> made = [];
    /// <summary>
    /// Values the tests overwrite, put back in Dispose.
    /// </summary>
    private readonly bool noMap = Game.m_noMap;
    private readonly float zoom = Map.LargeZoom;
    private readonly Vector3 start = Me.transform.position;
    private readonly long world = ZNet.instance.m_worldUID;

    public AtlasTests(HostFixture host)
    {
        this.host = host;
        Game.m_noMap = true;
    }

    public void Dispose()
    {
        Game.m_noMap = noMap;
        ZenMap.MapLocation.Close();
        Map.SetMapMode(Minimap.MapMode.Small);
        Map.LoadMapData();
        (Map.LargeZoom, Map.m_mapOffset, Map.m_ping, Me.transform.position) = (zoom, Vector3.zero, null, start);
        ZNet.instance.m_worldUID = world;
        // Both world UIDs are cleared because AtlasIsPerCharacterAndWorld also saves under world +
        // 1.
        Data.Remove(Prefix + world);
        Data.Remove(Prefix + (world + 1));
        foreach (var item in made) Object.DestroyImmediate(item);
    }

    private static Minimap Map => Minimap.instance;
    private static Player Me => Player.m_localPlayer;
    private static Dictionary<string, string> Data => Me.m_customData;
    private static string Key => Prefix + ZNet.instance.GetWorldUID();
    private static bool Large => Map.m_mode == Minimap.MapMode.Large;
    /// <summary>
    /// A fog pixel with zero alpha counts as explored; the lookup takes 64 m per pixel with world
    /// origin at pixel 128, so x = 300 falls in column floor(4.69) + 128 = 132.
    /// </summary>
    private static bool Clear(Vector3 p) => Map.m_fogTexture.GetPixel((int)Math.Floor(p.x / 64) + 128, (int)Math.Floor(p.z / 64) + 128).a == 0;
    /// <summary>
    /// Large-map panels, key hints, pins, marker and biome name: the atlas is expected to hide
    /// them, and Shown checks they are active again afterwards.
    /// </summary>
    private static IEnumerable<GameObject> Overlays() => "IconPanel IconPanel2 KeyHints SharedPanel PublicPanel".Split(' ')
        .Select(n => Map.m_largeRoot.transform.Find(n).gameObject).Concat(Map.m_hints)
        .Concat([Map.m_pinRootLarge.gameObject, Map.m_pinNameRootLarge.gameObject, Map.m_largeMarker.gameObject, Map.m_biomeNameLarge.gameObject]);
    private static void Shown() => Assert.All(Overlays(), o => Assert.True(o.activeSelf));
    /// <summary>
    /// Fails unless exactly one region is saved under the current world's key.
    /// </summary>
    private static AtlasRegion Saved() => Assert.Single(AtlasData.Read(Data[Key]).Regions);

    // Places a table and lets it start, then advances the clock by its age; a table with no age is another peer's.
    private MapTable Table(float x, float z, double? age)
    {
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 5000);
        var table = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cartographytable"), start + new Vector3(x, 0, z), Quaternion.identity);
        made.Add(table);
        // A table with no age gets another session as owner, so this peer never records its start
        // and it never counts as charted.
        if (age == null) table.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
        // The frame runs the table's Start.
        EngineLoop.Frame();
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + (age ?? 0));
        return table.GetComponent<MapTable>();
    }

    private static void PressMap()
    {
        ZInput.Press("Map");
        EngineLoop.Frame();
    }

    [Fact]
    public void ChartedTableIsCopiedAndShown()
    {
        var table = Table(300, -200, 2000);
        // The table's own map is fully explored, yet after reading the start position must stay
        // fogged, so the view draws only the saved region.
        table.m_explored = Enumerable.Repeat(true, 256 * 256).ToArray();
        var at = table.transform.position;
        EngineLoop.Frame();
        Assert.True(Clear(start));
        Assert.False(table.OnRead(null, Me, null));
        var region = Saved();
        Assert.Equal((at.x, at.z), (region.X, region.Z));
        // Day length is 1800 s here: 100 + 100 × 2000 / 1800 ≈ 211.1 m.
        Assert.Equal(100 + 100 * 2000 / 1800f, region.Radius, 3);
        Assert.True(Game.m_noMap && Large && Atlas.IsOpen && Clear(at));
        Assert.False(Clear(start) || Clear(start + new Vector3(-3000, 0, 3000)));
        Assert.Equal(new Vector3(at.x, 0, at.z), Map.m_viewCenter);
        // The small map and every large-map overlay are hidden while the atlas is open.
        Assert.All(Overlays().Append(Map.m_smallRoot), o => Assert.False(o.activeSelf));
        // Another 2000 s makes the age 4000 s; reading again replaces the single region with
        // radius 100 + 100 × 4000 / 1800 ≈ 322.2 m instead of adding a second.
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 2000);
        table.OnRead(null, Me, null);
        Assert.Equal(100 + 100 * 4000 / 1800f, Saved().Radius, 3);
    }

    [Fact]
    public void ChartingTableIsRefused()
    {
        var hud = MessageHud.instance;
        hud.m_lastText = null;
        // Age 1000 s is under one 1800-second day, so both read and write are refused.
        var table = Table(300, -200, 1000);
        table.OnRead(null, Me, null);
        Assert.Equal((MessageHud.MessageType.Center, Charting), (hud.m_lastType, hud.m_lastText));
        Assert.False(Data.ContainsKey(Key) || Large);
        hud.m_lastText = null;
        Assert.False(table.OnWrite(null, Me, null));
        Assert.Equal(Charting, hud.m_lastText);
        // A refused write leaves the table's explored array unset.
        Assert.Null(table.m_explored);
        var days = Plugin.AtlasConfig.MinimumTableAgeDays;
        days.Value = 0;
        try
        {
            // Even with no minimum age, a table whose start was never recorded saves nothing,
            // while the young table now opens.
            Table(0, 300, null).OnRead(null, Me, null);
            Assert.False(Data.ContainsKey(Key));
            table.OnRead(null, Me, null);
            Assert.True(Data.ContainsKey(Key) && Large);
        }
        finally { days.Value = 1; }
    }

    [Fact]
    public void MapKeyReopensAtlasAtLastView()
    {
        var table = Table(300, -200, 2000);
        table.OnRead(null, Me, null);
        // Holding pan-right and zoom-in for one frame moves the view east of the table and zooms
        // in; these are the values the Map key must restore.
        ZInput.Hold("Right", true);
        ZInput.Hold("MapZoomIn", true);
        EngineLoop.Frame();
        ZInput.Hold("Right", false);
        ZInput.Hold("MapZoomIn", false);
        var (focus, last) = (Map.m_viewCenter, Map.LargeZoom);
        Assert.True(focus.x > table.transform.position.x && last < zoom);
        Map.SetMapMode(Minimap.MapMode.None);
        Map.LargeZoom = 0.5f;
        EngineLoop.Frame();
        // Once closed, the player's own explored area shows again.
        Assert.True(Clear(start));
        // The key is ignored while the menu is open and while the player is dead, so only the
        // third press reopens the atlas.
        Menu.instance.m_root.SetActive(true);
        PressMap();
        Menu.instance.m_root.SetActive(false);
        Dead(Me) = true;
        PressMap();
        Dead(Me) = false;
        Assert.False(Large);
        PressMap();
        Assert.True(Large && Atlas.IsOpen && Clear(table.transform.position) && !Clear(start));
        // Reopening keeps the last centre and zoom, not the 0.5 zoom set while closed.
        Assert.Equal((focus, last), (Map.m_viewCenter, Map.LargeZoom));
        Map.SetMapMode(Minimap.MapMode.None);
        // Outside no-map play the key does not bring up the atlas.
        Game.m_noMap = false;
        PressMap();
        Assert.False(Large);
    }

    [Fact]
    public void OpenAtlasBlocksExploringAndPinsAndClosesCleanly()
    {
        var table = Table(300, -200, 2000);
        table.OnRead(null, Me, null);
        var (focus, marker) = (Map.m_viewCenter, Map.m_largeMarker.position);
        // Moving the player 2000 m away neither explores the map there nor recentres the view.
        Me.transform.position = start + new Vector3(-2000, 0, 2000);
        EngineLoop.Frame();
        Assert.False(Clear(Me.transform.position));
        Assert.Equal(focus, Map.m_viewCenter);
        var offset = Map.m_mapOffset;
        ((Action)Map.OnMapDblClick + Map.OnMapLeftClick + Map.OnMapMiddleClick)();
        Map.ShowPinNameInput(focus);
        Map.ShowPointOnMap(start);
        Map.UpdatePlayerMarker(Me, Quaternion.identity);
        Assert.Empty(Map.m_pins);
        Assert.Equal(((Vector3?)null, marker, offset), (Map.m_ping, Map.m_largeMarker.position, Map.m_mapOffset));
        // Closing by map mode restores the overlays.
        Map.SetMapMode(Minimap.MapMode.None);
        Shown();
        // Reopens it; leaving no-map play then closes it within a frame, again restoring the
        // overlays.
        PressMap();
        Game.m_noMap = false;
        EngineLoop.Frame();
        Assert.False(Large);
        Shown();
        Game.m_noMap = true;
        PressMap();
        Assert.True(Atlas.IsOpen);
        // Showing the ZenMap location view takes over the large map and closes the atlas, with the
        // overlays back.
        new ZenMap.MapLocation { Position = start, Radius = 100 }.Show();
        Assert.False(Atlas.IsOpen);
        Shown();
    }

    [Fact]
    public void AtlasIsPerCharacterAndWorld()
    {
        var table = Table(300, -200, 2000);
        table.OnRead(null, Me, null);
        var saved = Data[Key];
        var other = new GameObject("other", typeof(ZNetView), typeof(Player));
        made.Add(other);
        var near = Table(-300, 200, 2000);
        // Another character's read and a read with an item in hand both leave the local atlas
        // unchanged.
        near.OnRead(null, other.GetComponent<Player>(), null);
        near.OnRead(null, Me, new ItemDrop.ItemData());
        Assert.Equal(saved, Data[Key]);
        // A new world UID gives a new key: the second world's atlas holds only its own table, and
        // the first world's entry is kept.
        ZNet.instance.m_worldUID = world + 1;
        var second = Table(0, 600, 2000);
        second.OnRead(null, Me, null);
        Assert.Equal(second.transform.position.z, Saved().Z);
        Assert.Equal(saved, Data[Prefix + world]);
        // Unparseable saved data is logged as a warning and replaced by an atlas holding just the
        // newly read table.
        Data[Key] = "{broken";
        Map.LoadMapData();
        var mark = host.Mark();
        table.OnRead(null, Me, null);
        Assert.Contains("Warning: Could not read saved atlas; initializing an empty atlas.", host.LogSince(mark));
        Assert.Equal(table.transform.position.z, Saved().Z);
    }

    [Fact]
    public void AtlasDataKeepsValidRegionsAndLargestRadius()
    {
        var data = new AtlasData();
        // NaN, infinite and zero values are dropped; among regions sharing a centre the largest
        // radius wins, and order of first appearance is kept.
        foreach (var r in new AtlasRegion[] { new(float.NaN, 0, 5), new(0, float.PositiveInfinity, 5), new(0, 0, float.NaN), new(0, 0, 0),
            new(1, 2, 50), new(1, 2, 30), new(1, 2, 80), new(3, 2, 10) }) data.Add(r);
        Assert.Equal([(1f, 2f, 80f), (3f, 2f, 10f)], data.Regions.Select(r => (r.X, r.Z, r.Radius)));
        // Serialize then Read gives the same regions, and a JSON null reads as empty.
        Assert.Equal(data.Regions, AtlasData.Read(data.Serialize()).Regions);
        Assert.Empty(AtlasData.Read("null").Regions);
    }

    [Fact]
    public void TableReadyNeedsMinimumAgeAndSaneBounds()
    {
        Func<double, float, float, bool> ready = AtlasData.TableReady;
        // Ready means an age of at least day length × minimum days: 1800 s at 1800 s per day and
        // one day passes, 1799.9 s does not.
        Assert.True(ready(1800, 1800, 1) && ready(0, 1800, 0));
        // Negative, NaN and infinite ages fail.
        Assert.False(ready(1799.9, 1800, 1) || ready(-1, 1800, 0) || ready(double.NaN, 1800, 0) || ready(double.PositiveInfinity, 1800, 0));
        // So do a zero or NaN day length and a negative minimum.
        Assert.False(ready(5000, 0, 1) || ready(5000, float.NaN, 1) || ready(5000, 1800, -1));
    }
}
