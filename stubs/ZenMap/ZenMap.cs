// Replacement of the ZenMap plugin: in no-map play a map table shows its region (a radius growing with the
// table's age, counted from its first start on its owner) in a location view, and the Map key shows the last
// region again.
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Zen.Lib;

namespace ZenMap
{
    [BepInPlugin("ZenDragon.ZenMap", "ZenMap", "1.11.0")]
    public class Plugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake() => (harmony = new Harmony("ZenDragon.ZenMap")).PatchAll(typeof(Plugin).Assembly);
        private void Update() => Map.CheckForInput();
        private void OnDestroy() => harmony.UnpatchSelf();
    }

    public static class Map
    {
        private const float MinRadius = 100f, RadiusPerDay = 100f, MaxRadius = 1000f;
        private static readonly int EpochKey = "Zen_EpochStart".GetStableHashCode();
        private static MapLocation last;

        public static bool IsMapReady => Minimap.instance != null && Minimap.instance.m_hasGenerated;

        // The table's epoch is network time stored as the bits of a double.
        public static double TimeElapsedSeconds(MapTable table) => ZNet.instance.GetTimeSeconds() -
            BitConverter.Int64BitsToDouble(table.GetComponent<ZNetView>().GetZDO().GetLong(EpochKey));

        public static MapLocation GetLocation(MapTable table)
        {
            var days = (float)(TimeElapsedSeconds(table) / EnvMan.instance.m_dayLengthSec);
            return new MapLocation { Position = table.transform.position, Radius = Mathf.Clamp(MinRadius + RadiusPerDay * days, MinRadius, MaxRadius) };
        }

        // A table starts charting when it first starts on the peer that owns it.
        public static void MapTable_Start(MapTable table)
        {
            var zdo = table.GetComponent<ZNetView>().GetZDO();
            if (zdo.IsOwner() && zdo.GetLong(EpochKey) == 0L) zdo.Set(EpochKey, BitConverter.DoubleToInt64Bits(ZNet.instance.GetTimeSeconds()));
        }

        // The Map key toggles the location view of the last table read; outside no-map play the game's map handles it.
        public static bool CheckForInput()
        {
            var player = Player.m_localPlayer;
            if (!Game.m_noMap || player == null || !player.IsReady() || UI.IsOpen || !IsMapReady || !ZInput.GetButtonDown("Map")) return false;
            if (MapLocation.Shown != null) MapLocation.Close();
            else if (last != null) last.Show();
            else return false;
            return true;
        }

        // In no-map play reading a table shows its region instead of revealing the table's map.
        public static void MapTable_OnRead(MapTable table, ref bool runNative, ItemDrop.ItemData item)
        {
            if (!Game.m_noMap) return;
            runNative = false;
            if (item != null || !IsMapReady) return;
            (last = GetLocation(table)).Show();
        }

        // In no-map play the player has no map to write onto the table.
        public static void MapTable_Write(MapTable table, Humanoid user, ItemDrop.ItemData item, ref bool runNative, ref bool result)
        {
            if (!Game.m_noMap) return;
            runNative = false;
            result = false;
        }
    }

    // The location view: the large map showing only this region, centred on it.
    public class MapLocation
    {
        public Vector3 Position;
        public float Radius;
        internal static MapLocation Shown;

        public void Show()
        {
            var map = Minimap.instance;
            Close();
            // The game refuses the large map in no-map play.
            var noMap = Game.m_noMap;
            Game.m_noMap = false;
            try { map.SetMapMode(Minimap.MapMode.Large); }
            finally { Game.m_noMap = noMap; }
            map.Reset();
            map.Explore(Position, Radius);
            map.m_fogTexture.Apply();
            map.m_mapOffset = Position - Player.m_localPlayer.transform.position;
            Shown = this;
        }

        public static void Close()
        {
            if (Shown == null) return;
            Shown = null;
            var map = Minimap.instance;
            if (map != null && map.m_mode == Minimap.MapMode.Large) map.SetMapMode(Minimap.MapMode.None);
        }
    }

    [HarmonyPatch(typeof(MapTable), "Start")]
    internal static class StartPatch
    {
        private static void Postfix(MapTable __instance) => Map.MapTable_Start(__instance);
    }

    [HarmonyPatch(typeof(MapTable), nameof(MapTable.OnRead))]
    internal static class ReadPatch
    {
        private static bool Prefix(MapTable __instance, ItemDrop.ItemData item)
        {
            var runNative = true;
            Map.MapTable_OnRead(__instance, ref runNative, item);
            return runNative;
        }
    }

    [HarmonyPatch(typeof(MapTable), nameof(MapTable.OnWrite))]
    internal static class WritePatch
    {
        private static bool Prefix(MapTable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            var runNative = true;
            Map.MapTable_Write(__instance, user, item, ref runNative, ref __result);
            return runNative;
        }
    }
}

namespace Zen.Lib
{
    // A game window or prompt that takes the keyboard is open.
    public static class UI
    {
        public static bool IsOpen => global::Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() ||
            UnifiedPopup.IsVisible() || Minimap.InTextInput();
    }

    public static class PlayerExt
    {
        public static bool IsReady(this Player player) => !player.IsDead() && !player.IsTeleporting() && !player.InCutscene();
    }
}
