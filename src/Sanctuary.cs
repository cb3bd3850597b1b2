/*
 * Builds and registers a hammer-buildable stone piece and loads the shared bubble visual that its
 * instances display. The constructor subscribes RegisterPiece to Jotunn's vanilla-prefab event.
 * RegisterPiece clones a guard stone, replaces its visuals with a mesh and textures read from a
 * sanctuary folder beside the plugin, attaches SanctuaryStone, and unsubscribes once registration
 * succeeds. A Harmony postfix on ZoneSystem.Start calls LoadBubble to copy a force-field mesh and
 * material. Every mesh, texture, sprite and material created here goes into one list, which
 * Dispose destroys.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LanbeNor;

internal sealed class Sanctuary : IDisposable {
  internal const string PrefabName = "Sysaro_SanctuaryStone";
  internal Mesh BubbleMesh { get; private set; }
  internal Material BubbleMaterial { get; private set; }
  private readonly string directory;
  private CustomPiece piece;
  /// <summary>
  /// Holds the Unity objects this class creates so that Dispose can destroy them.
  /// </summary>
  private readonly List<UnityEngine.Object> assets = [];

  internal Sanctuary(string pluginPath) {
    // The folder is resolved from the directory of the plugin file, so a plugin at a/b.dll reads
    // from a/sanctuary.
    directory = Path.Combine(Path.GetDirectoryName(pluginPath), "sanctuary");
    // The handler stays subscribed until registration succeeds, so a failed attempt is retried the
    // next time the event fires.
    PrefabManager.OnVanillaPrefabsAvailable += RegisterPiece;
  }

  /// <summary>
  /// Loads an image from the asset folder into a new mipmapped texture. Pass linear for data maps
  /// such as the normal and metallic-gloss maps so they are not treated as sRGB colour.
  /// </summary>
  private Texture2D Texture(string file, bool linear = false) {
    // The 2x2 size is only a starting size, because loading the image resizes the texture to fit
    // it.
    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
    // The texture is tracked before loading, so Dispose still destroys it when the load throws.
    assets.Add(texture);
    if (!AssetUtils.LoadImage(texture, File.ReadAllBytes(Path.Combine(directory, file)))) throw new InvalidDataException("Could not load Sanctuary texture " + file);
    texture.name = "Sysaro Sanctuary " + file;
    return texture;
  }

  private void RegisterPiece() {
    // Prevents a second registration if the event fires again after a success.
    if (piece != null) return;
    try {
      Mesh stone;
      var culture = System.Globalization.CultureInfo.CurrentCulture;
      try {
        // Switches to the invariant culture for the load so that any culture-sensitive number
        // parsing ignores the player's locale; the finally block restores the old culture even
        // when loading throws.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        stone = AssetUtils.LoadMesh(Path.Combine(directory, "stone.obj"));
      } finally {
        System.Globalization.CultureInfo.CurrentCulture = culture;
      }
      // Drops degenerate triangles, meaning those that repeat a vertex index: (4, 4, 7) is removed
      // and (4, 5, 7) is kept. The integer division discards a trailing group of fewer than three
      // indices.
      var indices = stone.triangles;
      stone.triangles = Enumerable.Range(0, indices.Length / 3)
        .Where(index => indices[index * 3] != indices[index * 3 + 1] && indices[index * 3 + 1] != indices[index * 3 + 2] && indices[index * 3] != indices[index * 3 + 2])
        .SelectMany(index => new[] { indices[index * 3], indices[index * 3 + 1], indices[index * 3 + 2] }).ToArray();
      // Tangents are rebuilt from the filtered triangles because the material below enables a
      // normal map.
      stone.RecalculateTangents();
      assets.Add(stone);
      var icon = Texture("icon.png");
      // The sprite covers the whole icon and uses a centred pivot.
      var sprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
      assets.Add(sprite);

      // The fourth argument of each requirement is Jotunn's recover flag, so the materials are
      // refunded when the piece is removed.
      var config = new PieceConfig {
        Name = "Sanctuary Stone",
        Description = "A growing sanctuary that blocks natural creature spawns and makes wild monsters flee. Use to set its radius. Full growth takes one in-game day.",
        PieceTable = "Hammer",
        Category = "Misc",
        CraftingStation = "piece_workbench",
        Icon = sprite,
        Requirements = [
          new("Stone", 50, 0, true), new("FineWood", 20, 0, true), new("SurtlingCore", 10, 0, true), new("GreydwarfEye", 10, 0, true), new("IronNails", 100, 0, true)
        ]
      };
      // Clones the guard_stone prefab, so the piece inherits its components; the lines below strip
      // or reconfigure them.
      var created = new CustomPiece(PrefabName, "guard_stone", config);
      var prefab = created.PiecePrefab;

      // Copies the material of the first child renderer that has one, including inactive children,
      // so the shader carries over. It must be read before the children are destroyed below. If no
      // renderer has a material, First throws and the outer catch logs the error.
      var material = new Material(prefab.GetComponentsInChildren<MeshRenderer>(true).First(renderer => renderer.sharedMaterial != null).sharedMaterial);
      assets.Add(material);
      material.name = "Sysaro Sanctuary Stone";
      material.SetTexture("_MainTex", Texture("albedo.png"));
      material.SetColor("_Color", Color.white);
      material.SetTexture("_BumpMap", Texture("normal.png", true));
      material.SetTexture("_MetallicGlossMap", Texture("metallic-gloss.png", true));
      material.SetTexture("_EmissionMap", Texture("emission.png"));
      // Doubles the emission colour, so the emission map is drawn at twice its texel values.
      material.SetColor("_EmissionColor", Color.white * 2);
      // These keywords turn on the shader variants that sample the normal, metallic-gloss and
      // emission maps just assigned.
      material.EnableKeyword("_NORMALMAP");
      material.EnableKeyword("_METALLICGLOSSMAP");
      material.EnableKeyword("_EMISSION");
      // Culling is turned off only when the shader exposes _Cull, so faces render from both sides.
      if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);

      // DestroyImmediate removes the components at once, so later GetComponent calls on the prefab
      // no longer find them.
      UnityEngine.Object.DestroyImmediate(prefab.GetComponent<PrivateArea>());
      UnityEngine.Object.DestroyImmediate(prefab.GetComponent<LODGroup>());
      foreach (var collider in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
      // ToArray takes a snapshot of the children first, because destroying them while enumerating
      // the transform would change the collection being walked.
      foreach (Transform child in prefab.transform.Cast<Transform>().ToArray()) UnityEngine.Object.DestroyImmediate(child.gameObject);
      var visual = new GameObject("Sanctuary stone");
      visual.layer = prefab.layer;
      visual.transform.SetParent(prefab.transform, false);
      visual.AddComponent<MeshFilter>().sharedMesh = stone;
      visual.AddComponent<MeshRenderer>().sharedMaterial = material;
      // The collider shares the filtered stone mesh, so collision matches what is drawn.
      visual.AddComponent<MeshCollider>().sharedMesh = stone;
      var wear = prefab.GetComponent<WearNTear>();
      // All three damage states point at the single visual, and the wet and snow variants are
      // cleared, so damage never swaps in the destroyed child models.
      wear.m_new = wear.m_worn = wear.m_broken = visual;
      wear.m_wet = null;
      wear.m_snowBroken = null;
      wear.m_snow = wear.m_snowWorn = null;
      wear.m_nonSolidRenderers = [];
      wear.m_fragmentRoots = [visual];
      prefab.GetComponent<ZNetView>().m_distant = true;
      prefab.AddComponent<SanctuaryStone>();

      // On failure the catch below logs the exception, piece stays null and the handler stays
      // subscribed, so the next event retries.
      if (!PieceManager.Instance.AddPiece(created)) throw new InvalidOperationException("Could not register Sanctuary Stone.");
      piece = created;
      PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
      Plugin.Log.LogInfo("Sanctuary Stone registered in the hammer menu.");
    } catch (Exception exception) { Plugin.Log.LogError("Could not register Sanctuary Stone: " + exception); }
  }

  /// <summary>
  /// Copies the force-field mesh and material from the location whose prefab name is
  /// Vendor_BlackForest. It runs once, because later calls return as soon as the mesh is set.
  /// </summary>
  internal void LoadBubble(ZoneSystem zones) {
    if (BubbleMesh != null) return;
    var location = zones.m_locations.Find(location => location.m_prefabName == "Vendor_BlackForest");
    if (location == null || !location.m_prefab.IsValid) throw new InvalidOperationException("Vendor bubble prefab unavailable.");
    location.m_prefab.Load();
    try {
      // If the ForceField child is missing, Find returns null and the next line throws;
      // PrepareBubble logs that failure.
      var force = location.m_prefab.Asset.transform.Find("ForceField");
      // The mesh is instantiated and the material constructed as copies, so they stay usable after
      // the finally block releases the loaded prefab.
      BubbleMesh = UnityEngine.Object.Instantiate(force.GetComponent<MeshFilter>().sharedMesh);
      BubbleMaterial = new Material(force.GetComponent<MeshRenderer>().sharedMaterial);
      assets.Add(BubbleMesh);
      assets.Add(BubbleMaterial);
    } finally { location.m_prefab.Release(); }
  }

  public void Dispose() {
    PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
    // Unity defers Destroy to the end of the frame; clearing the list makes a second Dispose
    // destroy nothing further.
    foreach (var asset in assets) UnityEngine.Object.Destroy(asset);
    assets.Clear();
  }

  /// <summary>
  /// Runs after ZoneSystem.Start. A failure only logs a warning and leaves BubbleMesh null, and
  /// stones then show no bubble.
  /// </summary>
  [HarmonyPatch(typeof(ZoneSystem), "Start")]
  private static class PrepareBubble {
    private static void Postfix(ZoneSystem __instance) {
      try { Plugin.Sanctuary.LoadBubble(__instance); }
      catch (Exception exception) { Plugin.Log.LogWarning("Could not load Sanctuary bubble visual: " + exception.Message); }
    }
  }
}
