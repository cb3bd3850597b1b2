/*
 * Keeps an atlas for each character and world in no-map games. Reading a ready cartography table
 * records that table's revealed circle, and the map key reopens the large map showing only the
 * recorded circles. The constructor loads the map plugin's types by reflection and patches its
 * input, table read and write, and location-show methods; the nested Harmony classes hold the
 * game's minimap still while the atlas is open. Open lifts the no-map flag only around the mode
 * switch, rebuilds the fog from saved regions while rendering is set, then hides overlays. Close
 * restores every hidden object and is reached from mode changes, frame updates, errors and Reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanbeNor;

internal sealed class Atlas : IDisposable
{
    /// <summary>
    /// Plugin id used both to find the map plugin's assembly and to order these patches after that
    /// plugin's own.
    /// </summary>
    private const string ZenMapGuid = "ZenDragon.ZenMap";
    /// <summary>
    /// Child names under the large map root that are hidden while the atlas shows; a missing child
    /// yields null, which Hide skips.
    /// </summary>
    private static readonly string[] OverlayPanels = ["IconPanel", "IconPanel2", "KeyHints", "SharedPanel", "PublicPanel"];
    /// <summary>
    /// True only while the local player's MapTable.OnRead is running on this thread; LocalRead sets
    /// and restores it, and ReadTable reads it.
    /// </summary>
    [ThreadStatic] private static bool readingLocal;
    /// <summary>
    /// Every object hidden since the last Close, mapped to its active state before the first hide,
    /// so Close can put each one back.
    /// </summary>
    private readonly Dictionary<GameObject, bool> hidden = [];
    private readonly Func<MapTable, object> getLocation;
    private readonly Func<MapTable, double> ageSeconds;
    private readonly Func<bool> mapReady, uiOpen;
    private readonly Func<Player, bool> playerReady;
    private readonly Action closeLocation;
    private readonly FieldInfo locationPosition, locationRadius;
    /// <summary>
    /// The loaded atlas belongs to this character in this world; GetData reloads when either
    /// differs.
    /// </summary>
    private Player character;
    private long world;
    private AtlasData data;
    /// <summary>
    /// Map point the view is centred on; set to a table's position when it is copied, and read back
    /// from the map offset each update while open.
    /// </summary>
    private Vector3 focus;
    /// <summary>
    /// Large-map zoom from the last open session, or null until one has been captured.
    /// </summary>
    private float? zoom;
    /// <summary>
    /// opened marks an atlas session; rendering is true only while Open replays saved regions, the
    /// one case in which StopExploration lets Explore run.
    /// </summary>
    private bool opened, rendering;
    /// <summary>
    /// ZDO key whose long value holds the bits of a double; TableReady requires that double to be
    /// positive and finite.
    /// </summary>
    private static readonly int EpochKey = "Zen_EpochStart".GetStableHashCode();
    /// <summary>
    /// Accessors for private minimap state: the pan offset, whether the map has been generated, and
    /// the fog texture.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, Vector3> Offset = AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");
    private static readonly AccessTools.FieldRef<Minimap, bool> Generated = AccessTools.FieldRefAccess<Minimap, bool>("m_hasGenerated");
    private static readonly AccessTools.FieldRef<Minimap, Texture2D> Fog = AccessTools.FieldRefAccess<Minimap, Texture2D>("m_fogTexture");
    private static readonly Action<Minimap, Vector3, float> Explore = AccessTools.MethodDelegate<Action<Minimap, Vector3, float>>(
        AccessTools.Method(typeof(Minimap), nameof(Minimap.Explore), [typeof(Vector3), typeof(float)]));
    private static readonly Action<Minimap, Vector3> Center = AccessTools.MethodDelegate<Action<Minimap, Vector3>>(
        AccessTools.Method(typeof(Minimap), nameof(Minimap.CenterMap)));
    /// <summary>
    /// Needs both the no-map setting and an open session, so turning the setting off makes every
    /// guard below stand down, and HideViewOverlays then closes the session.
    /// </summary>
    internal static bool IsOpen => Game.m_noMap && Plugin.Atlas?.opened == true;

    internal Atlas(Harmony harmony)
    {
        // Indexing PluginInfos and the throwing GetType overload make construction fail outright
        // when the map plugin or its types are absent.
        var zenMap = Chainloader.PluginInfos[ZenMapGuid].Instance.GetType().Assembly;
        var mapType = zenMap.GetType("ZenMap.Map", true);
        var locationType = zenMap.GetType("ZenMap.MapLocation", true);
        getLocation = AccessTools.MethodDelegate<Func<MapTable, object>>(AccessTools.Method(mapType, "GetLocation"));
        ageSeconds = AccessTools.MethodDelegate<Func<MapTable, double>>(AccessTools.Method(mapType, "TimeElapsedSeconds"));
        mapReady = AccessTools.MethodDelegate<Func<bool>>(AccessTools.PropertyGetter(mapType, "IsMapReady"));
        uiOpen = AccessTools.MethodDelegate<Func<bool>>(AccessTools.PropertyGetter(AccessTools.TypeByName("Zen.Lib.UI"), "IsOpen"));
        playerReady = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(AccessTools.TypeByName("Zen.Lib.PlayerExt"), "IsReady"));
        closeLocation = AccessTools.MethodDelegate<Action>(AccessTools.Method(locationType, "Close"));
        locationPosition = AccessTools.Field(locationType, "Position");
        locationRadius = AccessTools.Field(locationType, "Radius");
        // These methods are patched by hand because their types are only known once the plugin's
        // assembly has been found.
        harmony.Patch(AccessTools.Method(mapType, "CheckForInput"), prefix: new(typeof(Atlas), nameof(MapInput)));
        harmony.Patch(AccessTools.Method(mapType, "MapTable_OnRead"), prefix: new(typeof(Atlas), nameof(ReadTable)));
        harmony.Patch(AccessTools.Method(mapType, "MapTable_Write"), prefix: new(typeof(Atlas), nameof(WriteTable)));
        harmony.Patch(AccessTools.Method(locationType, "Show"), prefix: new(typeof(Atlas), nameof(ShowExistingMap)));
    }

    [HarmonyPatch(typeof(MapTable), nameof(MapTable.OnRead), [typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData)])]
    private static class LocalRead
    {
        /// <summary>
        /// Runs at very high priority so the flag is set ahead of lower-priority prefixes; the
        /// previous value is kept in __state so that nested reads restore it.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Humanoid user, out bool __state)
        {
            __state = readingLocal;
            readingLocal = ReferenceEquals(user, Player.m_localPlayer);
        }

        /// <summary>
        /// A finalizer runs even when OnRead throws, so the flag cannot stay set.
        /// </summary>
        private static void Finalizer(bool __state) => readingLocal = __state;
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), [typeof(Vector3), typeof(float)])]
    private static class StopExploration
    {
        /// <summary>
        /// While the atlas is open, only the replay in Open may explore, so moving around does not
        /// reveal new areas in the shown map.
        /// </summary>
        private static bool Prefix() => !IsOpen || Plugin.Atlas.rendering;
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateMap))]
    private static class KeepView
    {
        /// <summary>
        /// Before each update the offset is rebuilt from the stored focus, so the view stays on one
        /// point while the player moves: a focus of (100,0,50) with the player at (20,0,10) gives
        /// an offset of (80,0,40).
        /// </summary>
        [HarmonyAfter(ZenMapGuid)]
        private static void Prefix(Minimap __instance, Player player)
        {
            if (!IsOpen) return;
            Offset(__instance) = Plugin.Atlas.focus - player.transform.position;
            Plugin.Atlas.HideOverlays(__instance);
        }

        /// <summary>
        /// Afterwards the offset, which panning may have changed, and the zoom are read back, so
        /// the next update and the next Open keep them.
        /// </summary>
        private static void Postfix(Minimap __instance, Player player)
        {
            if (!IsOpen) return;
            Plugin.Atlas.focus = player.transform.position + Offset(__instance);
            Plugin.Atlas.zoom = __instance.LargeZoom;
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapMode))]
    private static class CloseView
    {
        [HarmonyAfter(ZenMapGuid)]
        private static void Postfix(Minimap __instance)
        {
            // Any switch away from the large map ends the session; Close clears opened first, so
            // its own SetMapMode call does not re-enter here.
            if (Plugin.Atlas?.opened == true && __instance.m_mode != Minimap.MapMode.Large) Plugin.Atlas.Close();
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.Update))]
    private static class HideViewOverlays
    {
        [HarmonyAfter(ZenMapGuid)]
        private static void Postfix(Minimap __instance)
        {
            // Overlays are hidden again on every update in case something re-enabled them; if the
            // no-map setting was turned off during a session, the session is closed instead.
            if (IsOpen) Plugin.Atlas.HideOverlays(__instance);
            else if (Plugin.Atlas?.opened == true) Plugin.Atlas.Close();
        }
    }

    [HarmonyPatch]
    private static class StopPinActions
    {
        /// <summary>
        /// Clicks, pin naming, point display and player-marker updates are all skipped while open,
        /// which keeps the atlas read-only.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.OnMapDblClick));
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.OnMapLeftClick));
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.OnMapMiddleClick));
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.ShowPinNameInput));
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.ShowPointOnMap));
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.UpdatePlayerMarker));
        }

        /// <summary>
        /// Runs last among prefixes, after the map plugin's, and only clears __runOriginal, so the
        /// original method is skipped while the atlas is open.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter(ZenMapGuid)]
        private static void Prefix(ref bool __runOriginal) { if (IsOpen) __runOriginal = false; }
    }

    [HarmonyPatch]
    private static class WorldReset
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Loading map data or destroying the minimap drops the cached atlas and closes any
            // session, so regions from one world are not shown in another.
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.LoadMapData));
            yield return AccessTools.Method(typeof(Minimap), nameof(Minimap.OnDestroy));
        }

        private static void Postfix() => Plugin.Atlas?.Reset();
    }

    private AtlasData GetData(Player player)
    {
        var w = ZNet.instance.GetWorldUID();
        // Reloads when the character or world changed or nothing is loaded; Reset runs first so an
        // open session is closed, and world is stored before DataKey builds the key from it.
        if (!ReferenceEquals(character, player) || world != w || data is null)
        {
            Reset();
            character = player;
            world = w;
            // A missing entry leaves saved null, which Read turns into an empty atlas.
            player.m_customData.TryGetValue(DataKey(), out var saved);
            try { data = AtlasData.Read(saved); }
            catch (Newtonsoft.Json.JsonException)
            {
                Plugin.Log.LogWarning("Could not read saved atlas; initializing an empty atlas.");
                data = new();
            }
        }
        return data;
    }
    /// <summary>
    /// One key per world UID, formatted with the invariant culture so the key is the same under any
    /// culture.
    /// </summary>
    private string DataKey() => "evtetia.sysaro.tweaks.atlas.v1." + world.ToString(CultureInfo.InvariantCulture);

    private bool TableReady(MapTable table)
    {
        var view = table.GetComponent<ZNetView>();
        // False when the table has no valid network view, the environment or network manager is
        // missing, or its start time is unset, non-positive or infinite; otherwise the age check
        // in AtlasData decides.
        if (view == null || !view.IsValid() || EnvMan.instance == null || ZNet.instance == null) return false;
        var epoch = BitConverter.Int64BitsToDouble(view.GetZDO().GetLong(EpochKey));
        return epoch > 0 && !double.IsInfinity(epoch) &&
            AtlasData.TableReady(ageSeconds(table), EnvMan.instance.m_dayLengthSec,
                Plugin.AtlasConfig.MinimumTableAgeDays.Value);
    }
    /// <summary>
    /// The configured days are shown with up to two decimals in the player's culture, so 1.5 shows
    /// as 1.5 and 1 shows as 1.
    /// </summary>
    private static void NotReady(Player player) => player.Message(MessageHud.MessageType.Center,
        "Table is still charting. Return after " + Plugin.AtlasConfig.MinimumTableAgeDays.Value.ToString("0.##",
            CultureInfo.CurrentCulture) + " game days.");

    private void Open(Player player)
    {
        var map = Minimap.instance;
        // Does nothing unless in no-map mode with a generated minimap and a ready map plugin;
        // opened then stays false, which MapInput reports as its result.
        if (!Game.m_noMap || map == null || !Generated(map) || !mapReady()) return;
        var saved = GetData(player);
        // Closes any location view the map plugin has open before taking over the large map.
        closeLocation();
        // Set before the mode switch so that, if the map does not end up large, CloseView's
        // postfix closes the session.
        opened = true;
        var wasNormal = Game.m_noMap;
        try
        {
            // The no-map flag is cleared only for this call and restored in finally; while it is
            // cleared, IsOpen is false, so the patches above ignore this switch.
            Game.m_noMap = false;
            map.SetMapMode(Minimap.MapMode.Large);
        }
        finally { Game.m_noMap = wasNormal; }
        rendering = true;
        try
        {
            // The map is reset and its fog is rebuilt from saved regions alone; rendering lets
            // each Explore past StopExploration, and Apply uploads the changed fog texture.
            map.Reset();
            foreach (var region in saved.Regions) Explore(map, new(region.X, 0, region.Z), region.Radius);
            Fog(map).Apply();
        }
        finally { rendering = false; }
        // Restores the last zoom and centres on the focus, using the same offset rule as KeepView.
        if (zoom is { } value) map.LargeZoom = value;
        Offset(map) = focus - player.transform.position;
        Center(map, focus);
        HideOverlays(map);
    }
    private void Hide(GameObject value)
    {
        if (value == null) return;
        // Only the first hide records the state, so the hides repeated on each update do not
        // overwrite the original state with false.
        if (!hidden.ContainsKey(value)) hidden.Add(value, value.activeSelf);
        value.SetActive(false);
    }
    private void HideOverlays(Minimap map)
    {
        Hide(map.m_smallRoot);
        Hide(map.m_pinRootLarge.gameObject);
        Hide(map.m_pinNameRootLarge.gameObject);
        Hide(map.m_largeMarker.gameObject);
        Hide(map.m_largeShipMarker.gameObject);
        Hide(map.m_biomeNameLarge.gameObject);
        foreach (var name in OverlayPanels) Hide(map.m_largeRoot.transform.Find(name)?.gameObject);
        foreach (var hint in map.m_hints) Hide(hint);
    }
    private void Close()
    {
        // The map mode is only reset when this call ends a session that is still on the large map.
        var wasOpen = opened;
        opened = false;
        var map = Minimap.instance;
        if (wasOpen && map != null && map.m_mode == Minimap.MapMode.Large) map.SetMapMode(Minimap.MapMode.None);
        // Objects destroyed since they were hidden compare equal to null and are skipped.
        foreach (var item in hidden) if (item.Key != null) item.Key.SetActive(item.Value);
        hidden.Clear();
    }
    /// <summary>
    /// Forgets the loaded atlas, focus and zoom; world is kept, but the null data makes GetData
    /// reload.
    /// </summary>
    private void Reset()
    {
        Close();
        character = null;
        data = null;
        focus = Vector3.zero;
        zoom = null;
    }
    public void Dispose() => Reset();

    private static bool MapInput(ref bool __result)
    {
        // Outside no-map mode the map plugin's input check runs as usual; inside it, that check is
        // always skipped with a false result unless the atlas opens.
        if (!Game.m_noMap) return true;
        __result = false;
        var atlas = Plugin.Atlas;
        var player = Player.m_localPlayer;
        // Only a fresh Map or JoyMap press without JoyAltKeys opens the atlas, and only for a
        // ready local player with no other UI open and no atlas already open.
        if (atlas is null || atlas.opened || player == null || !atlas.playerReady(player) || atlas.uiOpen() ||
            (!ZInput.GetButtonDown("Map") && !ZInput.GetButtonDown("JoyMap")) || ZInput.GetButton("JoyAltKeys")) return false;
        // Open can return without opening, so the result reflects opened; any exception closes the
        // session and is logged.
        try { atlas.Open(player); __result = atlas.opened; }
        catch (Exception e)
        {
            atlas.Close();
            Plugin.Log.LogWarning("Could not open atlas: " + e.Message);
        }
        return false;
    }
    private static bool ReadTable([HarmonyArgument(0)] MapTable table, [HarmonyArgument(1)] ref bool runNative,
        [HarmonyArgument(2)] ItemDrop.ItemData item)
    {
        // In no-map mode, the map plugin's read handler and the native read are always skipped;
        // only an empty-handed read by the local player with the map ready copies the table.
        if (!Game.m_noMap) return true;
        runNative = false;
        var atlas = Plugin.Atlas;
        var player = Player.m_localPlayer;
        if (!readingLocal || item is not null || atlas is null || player == null ||
            !atlas.playerReady(player) || Minimap.instance == null || !Generated(Minimap.instance) || !atlas.mapReady()) return false;
        try
        {
            if (!atlas.TableReady(table))
            {
                NotReady(player);
                return false;
            }
            // Position and radius are read by reflection from the map plugin's location object for
            // this table.
            var location = atlas.getLocation(table);
            var position = (Vector3)atlas.locationPosition.GetValue(location);
            var radius = (float)atlas.locationRadius.GetValue(location);
            var saved = atlas.GetData(player);
            // The region is merged into the atlas and saved straight into the player's custom
            // data; the view then opens centred on the table.
            saved.Add(new(position.x, position.z, radius));
            player.m_customData[atlas.DataKey()] = saved.Serialize();
            atlas.focus = new(position.x, 0, position.z);
            atlas.Open(player);
        }
        catch (Exception e)
        {
            atlas.Close();
            Plugin.Log.LogWarning("Could not copy table to atlas: " + e.Message);
        }
        return false;
    }
    private static bool WriteTable([HarmonyArgument(0)] MapTable table, [HarmonyArgument(1)] Humanoid user,
        [HarmonyArgument(3)] ref bool runNative, [HarmonyArgument(4)] ref bool result)
    {
        // Writing is blocked only in no-map mode, for the local player, at a table that is not yet
        // ready; every other write proceeds unchanged.
        if (!Game.m_noMap || !ReferenceEquals(user, Player.m_localPlayer)) return true;
        var atlas = Plugin.Atlas;
        if (atlas is null || atlas.TableReady(table)) return true;
        runNative = false;
        result = false;
        NotReady(Player.m_localPlayer);
        return false;
    }
    /// <summary>
    /// Runs before the map plugin shows a location, so that view replaces any open atlas session.
    /// </summary>
    private static void ShowExistingMap() => Plugin.Atlas?.Close();
}
