/*
 * Checks the Sanctuary Stone build piece. It covers its hammer-menu registration with mesh,
 * textures and wear states, the retry when its asset file is missing, and the radius that grows
 * after placement up to a configured maximum. It also covers hover text and radius entry through
 * the text input panel, the force-field bubble taken from a vendor location, and the pure growth
 * and parsing rules. Start moves the clock ten seconds ahead and returns that time, so growth
 * counts from placement; Radius sets the clock and runs a 0.6 second frame before reading the
 * stone's child sphere collider.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LanbeNor.Tests;

[Collection("Host")]
public sealed class SanctuaryTests
{
    private readonly HostFixture host;
    public SanctuaryTests(HostFixture host) => this.host = host;

    private static double Start() { var now = ZNet.instance.GetTimeSeconds() + 10; ZNet.instance.SetNetTime(now); return now; }
    private static GameObject Place(Vector3 at) => Object.Instantiate(ZNetScene.instance.GetPrefab(Sanctuary.PrefabName), at, Quaternion.identity);
    private static float Radius(GameObject stone, double at) { ZNet.instance.SetNetTime(at); EngineLoop.Frame(0.6f); return stone.GetComponentInChildren<SphereCollider>().radius; }

    /// <summary>
    /// Comma decimals with dot grouping, used to check that parsing and display follow the current
    /// culture.
    /// </summary>
    private static CultureInfo Comma() => new("") { NumberFormat = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." } };

    [Fact]
    public void PieceIsRegisteredInTheHammerMenuAtBoot()
    {
        var prefab = ZNetScene.instance.GetPrefab("Sysaro_SanctuaryStone");
        Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        var piece = prefab.GetComponent<Piece>();
        Assert.Equal(Piece.PieceCategory.Misc, piece.m_category);
        Assert.Equal("piece_workbench", piece.m_craftingStation.name);
        Assert.Equal("Stone 50, FineWood 20, SurtlingCore 10, GreydwarfEye 10, IronNails 100", string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)));
        Assert.Equal("Sysaro Sanctuary icon.png", piece.m_icon.texture.name);
        // The prefab root has no ward, LOD group or collider; its single child holds the visual
        // and a 12-triangle mesh collider.
        Assert.True(prefab.GetComponent<PrivateArea>() == null && prefab.GetComponent<LODGroup>() == null && prefab.GetComponent<Collider>() == null);
        var visual = Assert.Single(prefab.transform.Cast<Transform>()).gameObject;
        Assert.Equal("Sanctuary stone", visual.name);
        Assert.Equal(36, visual.GetComponent<MeshCollider>().sharedMesh.triangles.Length);
        var material = visual.GetComponent<MeshRenderer>().sharedMaterial;
        // The stone uses its own material, not the guard stone's, with the four loaded textures.
        Assert.NotSame(ZNetScene.instance.GetPrefab("guard_stone").GetComponentInChildren<MeshRenderer>(true).sharedMaterial, material);
        foreach (var (property, file) in new[] { ("_MainTex", "albedo"), ("_BumpMap", "normal"), ("_MetallicGlossMap", "metallic-gloss"), ("_EmissionMap", "emission") })
            Assert.Equal("Sysaro Sanctuary " + file + ".png", material.GetTexture(property).name);
        var wear = prefab.GetComponent<WearNTear>();
        // All three wear states point at the same visual.
        Assert.True(wear.m_new == visual && wear.m_worn == visual && wear.m_broken == visual);
        Assert.True(prefab.GetComponent<ZNetView>().m_distant);
        Assert.Contains("Info: Sanctuary Stone registered in the hammer menu.", host.LogSince(0));
    }

    [Fact]
    public void MissingFileLogsAndTheNextPrefabEventTriesAgain()
    {
        // The second Sanctuary points at a folder without assets. Each prefab event while it is
        // alive logs one error naming stone.obj, and after Dispose the third event logs none.
        var sanctuary = new Sanctuary(Path.Combine(host.SaveDataPath, "elsewhere", "LanbeNor.dll"));
        var mark = host.Mark();
        try { PrefabEvent(); PrefabEvent(); }
        finally { sanctuary.Dispose(); }
        PrefabEvent();
        Assert.Equal(2, host.LogSince(mark).Count(line => line.StartsWith("Error: Could not register Sanctuary Stone: ") && line.Contains("stone.obj")));
    }

    // A scene waking up fires Jotunn's prefab event.
    private static void PrefabEvent()
    {
        // The static instance is put back after the throwaway scene so later code still sees the
        // host's scene.
        var scene = ZNetScene.instance;
        Object.DestroyImmediate(new GameObject("_OtherScene", typeof(ZNetScene)));
        ZNetScene.instance = scene;
    }

    [Fact]
    public void PlacedStoneGrowsOverADayUpToTheMaximum()
    {
        var start = Start();
        var stone = Place(new Vector3(5000, 0, 5000));
        try
        {
            // Fifteen minutes after placement the radius is 25, half the default 50; it reaches 50
            // by 1800 seconds and stays there.
            Assert.Equal(25, Radius(stone, start + 900), 3);
            // The area counts as base and no-monster; a point 20 m out is inside, and 30 m is not.
            Assert.Equal(EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters, stone.GetComponentInChildren<EffectArea>().m_type);
            Assert.NotNull(EffectArea.IsPointInsideArea(new Vector3(5020, 0, 5000), EffectArea.Type.NoMonsters));
            Assert.Null(EffectArea.IsPointInsideArea(new Vector3(5030, 0, 5000), EffectArea.Type.NoMonsters));
            Assert.Equal(50, Radius(stone, start + 1800), 3);
            Assert.Equal(50, Radius(stone, start + 5000), 3);
            // Lowering the maximum to 30 caps a stone that has already grown.
            Plugin.SanctuaryConfig.MaximumRadius.Value = 30;
            Assert.Equal(30, Radius(stone, start + 5000), 3);
        }
        finally { Plugin.SanctuaryConfig.MaximumRadius.Value = 200; Object.DestroyImmediate(stone); }
    }

    [Fact]
    public void HoverShowsTheRadiusAndUseSetsItFromWithinTenMetres()
    {
        var culture = CultureInfo.CurrentCulture;
        var start = Start();
        var player = Player.m_localPlayer;
        var near = player.transform.position + new Vector3(5, 0, 0);
        var go = Place(near);
        var stone = go.GetComponent<SanctuaryStone>();
        var input = TextInput.instance;
        // Opens the radius prompt, types the text and submits it, then returns the hover text.
        string Enter(string text) { stone.Interact(player, false, false); input.m_inputField.text = text; input.OnEnter(); return stone.GetHoverText(); }
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            ZNet.instance.SetNetTime(start + 900);
            Assert.Equal("Sanctuary Stone\nRadius: 25.0 / 50.0 m\n[<color=yellow><b>$KEY_Use</b></color>] Set radius", stone.GetHoverText());
            Assert.True(stone.Interact(player, false, false));
            Assert.Equal("Sanctuary radius (m, max 200)", input.m_topic);
            Assert.True(input.m_panel.activeSelf);
            // Entering 80 at 900 seconds retargets from the current 25. At 1800 seconds the radius
            // is 52.5, which is 25 plus half of the remaining 55.
            Enter("80");
            ZNet.instance.SetNetTime(start + 1800);
            Assert.Contains("Radius: 52.5 / 80.0 m", stone.GetHoverText());
            // 300 is clamped to the 200 maximum, and unparseable text leaves that target
            // unchanged.
            foreach (var text in new[] { "300", "abc" }) Assert.Contains("Radius: 52.5 / 200.0 m", Enter(text));
            // From 20 m away the entry is ignored and the target stays 200.
            go.transform.position = near + new Vector3(15, 0, 0);
            Assert.Contains("Radius: 52.5 / 200.0 m", Enter("20"));
            go.transform.position = near;
            CultureInfo.CurrentCulture = Comma();
            // In the comma culture 12,5 parses, and a target below the current radius shrinks it
            // at once.
            Assert.Contains("Radius: 12,5 / 12,5 m", Enter("12,5"));
        }
        finally { CultureInfo.CurrentCulture = culture; Object.DestroyImmediate(go); }
    }

    [Fact]
    public void ZoneStartCopiesTheVendorBubbleThatStonesShowWithAGraphicsDevice()
    {
        var location = ZoneSystem.instance.m_locations.Find(l => l.m_prefabName == "Vendor_BlackForest");
        // The vendor location's prefab is not loaded, and the bubble mesh and material Sanctuary
        // holds are separate objects from the host's ForceField.
        Assert.Null(location.m_prefab.Asset);
        var force = HostBoot.PrefabRoot.transform.Find("Vendor_BlackForest/ForceField");
        Assert.NotSame(force.GetComponent<MeshFilter>().sharedMesh, Plugin.Sanctuary.BubbleMesh);
        Assert.NotSame(force.GetComponent<MeshRenderer>().sharedMaterial, Plugin.Sanctuary.BubbleMaterial);
        var start = Start();
        var stone = Place(new Vector3(6000, 0, 6000));
        GameObject headless = null;
        try
        {
            // At placement the bubble exists but is hidden. At radius 25 it is shown and scaled to
            // 50, twice the radius.
            Radius(stone, start);
            var bubble = stone.transform.Find("Sanctuary bubble").gameObject;
            Assert.False(bubble.activeSelf);
            Radius(stone, start + 900);
            Assert.True(bubble.activeSelf);
            Assert.Equal(Vector3.one * 50, bubble.transform.localScale);
            // Under a null graphics device, a newly placed stone gets no bubble.
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
            headless = Place(new Vector3(6100, 0, 6000));
            Radius(headless, start + 900);
            Assert.Null(headless.transform.Find("Sanctuary bubble"));
        }
        finally
        {
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            Object.DestroyImmediate(stone);
            if (headless != null) Object.DestroyImmediate(headless);
        }
    }

    [Fact]
    public void GrowthRules()
    {
        // A negative start, a start above the target, a NaN target and a zero day length each give
        // radius 0.
        foreach (var (invalid, day) in new[] { (new SanctuaryGrowth(-1, 50, 0), 1800f), (new(60, 50, 0), 1800), (new(0, float.NaN, 0), 1800), (new(0, 50, 0), 0) })
            Assert.Equal(0, invalid.Radius(900, day, 200));
        // Before its start time, a growth reports its start radius.
        Assert.Equal(10, new SanctuaryGrowth(10, 50, 1000).Radius(500, 1800, 200));
        var growth = new SanctuaryGrowth(0, 50, 0);
        // Retargeting a 0-to-50 growth at 900 seconds: raising it starts from the current 25
        // toward 80, lowering it jumps straight to 10, equal or negative targets leave it
        // unchanged, and targets over the maximum clamp to 200.
        var regrow = growth.Retarget(80, 900, 1800, 200);
        Assert.Equal((25f, 80f, 900.0), (regrow.StartRadius, regrow.TargetRadius, regrow.StartedAt));
        var shrink = growth.Retarget(10, 900, 1800, 200);
        Assert.Equal((10f, 10f, 900.0), (shrink.StartRadius, shrink.TargetRadius, shrink.StartedAt));
        Assert.Equal(growth, growth.Retarget(50, 900, 1800, 200));
        Assert.Equal(growth, growth.Retarget(-1, 900, 1800, 200));
        Assert.Equal(200, growth.Retarget(300, 900, 1800, 200).TargetRadius);
    }

    [Fact]
    public void RadiusEntryRules()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = Comma();
            // Either decimal sign is accepted under the comma culture.
            Assert.True(SanctuaryStone.TryRadius("12,5", out var comma) && comma == 12.5f);
            Assert.True(SanctuaryStone.TryRadius("12.5", out var dot) && dot == 12.5f);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Negative, NaN, infinite and non-numeric text are all rejected.
            foreach (var text in new[] { "-5", "NaN", "Infinity", "abc" }) Assert.False(SanctuaryStone.TryRadius(text, out _), text);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
