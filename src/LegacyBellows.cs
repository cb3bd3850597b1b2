/*
 * Purges saved objects of a retired prefab from the world. An empty prefab is registered under the
 * retired name once vanilla prefabs are available. Patches on world load, chunk load and save
 * preparation then run Remove on the server. Remove destroys each such object, sends the
 * destruction out, and drops saved chunk data around it unless a persistent non-portal object sits
 * in the same chunks.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using HarmonyLib;
using UnityEngine;

namespace LanbeNor {
    /// <summary>Removes retired stomping bellows persisted by older saves.</summary>
    /// <remarks>Registers an empty prefab once vanilla prefabs are available.</remarks>
    [HarmonyPatch]
    internal sealed class LegacyBellows : IDisposable {
        internal const string PrefabName = "Sysaro_Bellows";
        /// <summary>
        /// This must hash the same string as PrefabName so that Remove matches objects of the
        /// registered prefab.
        /// </summary>
        private static readonly int PrefabHash = "Sysaro_Bellows".GetStableHashCode();
        private bool registered;

        internal LegacyBellows() { PrefabManager.OnVanillaPrefabsAvailable += Register; }

        private void Register() {
            // The flag and the unsubscribe below stop a repeated vanilla-prefabs event from adding
            // the prefab twice.
            if (registered) return;
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            // Removing the mesh filter, renderer and collider leaves the registered prefab with
            // nothing visible or solid.
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>());
            PrefabManager.Instance.AddPrefab(prefab);
            registered = true;
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }

        public void Dispose() { PrefabManager.OnVanillaPrefabsAvailable -= Register; }

        private static void Remove(ZDOMan manager, System.Collections.Generic.Dictionary<ZDOID, ZDO> records, ChunkSaveMapping mapping) {
            // Only the server edits saved world data; clients return at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var bellows = records.Values.Where(zdo => zdo.GetPrefab() == PrefabHash).ToArray();
            if (bellows.Length == 0) return;
            // Drop the saved chunks around each bellows unless a persistent non-portal object still occupies them.
            var superseded = new System.Collections.Generic.HashSet<ZoneSystem.ChunkIndex>();
            foreach (var zdo in bellows) {
                var chunk = ZoneSystem.GetZonesChunk(zdo.GetSectorIndex());
                // Each depth from 0 to 3 gives a chunk index for the object's zone chunk, and each
                // index present in the save mapping becomes a removal candidate.
                for (byte depth = 0; depth <= 3; depth++) {
                    var candidate = ZoneSystem.ChunkIndexFromIndexAndSize(chunk, depth);
                    if (mapping.Chunks.ContainsKey(candidate)) superseded.Add(candidate);
                }
                zdo.SetOwner(ZDOMan.GetSessionID());
                manager.DestroyZDO(zdo);
            }
            // This calls the game's private SendDestroyed through the reverse patch, right after
            // the destroy loop.
            SendDestroyed(manager);
            // Any persistent object that is not a portal removes all four of its chunk indices
            // from the candidates, so chunks it shares with a bellows are kept.
            foreach (var zdo in records.Values)
                if (zdo.Persistent && !Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab())) {
                    var chunk = ZoneSystem.GetZonesChunk(zdo.GetSectorIndex());
                    for (byte depth = 0; depth <= 3; depth++) superseded.Remove(ZoneSystem.ChunkIndexFromIndexAndSize(chunk, depth));
                }
            foreach (var chunk in superseded) mapping.Chunks.Remove(chunk);
            Plugin.Log.LogInfo($"Removed {bellows.Length} retired stomping bellows without refunds.");
        }

        /// <summary>
        /// Harmony replaces this body with a copy of ZDOMan.SendDestroyed. The throw runs only if
        /// that reverse patch was not applied.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(ZDOMan), "SendDestroyed")]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void SendDestroyed(ZDOMan instance) => throw new NotSupportedException("Harmony reverse patch not installed.");

        /// <summary>Cleans after both full world loads and chunk loads.</summary>
        [HarmonyPatch]
        private static class AfterWorldLoad {
            /// <summary>
            /// One postfix covers both the full world load and chunk loads.
            /// </summary>
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() => new System.Reflection.MethodInfo[] {
                AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.Load)),
                AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.LoadChunks)),
            };
            private static void Postfix(ZDOMan __instance, System.Collections.Generic.Dictionary<ZDOID, ZDO> ___m_objectsByID, ChunkSaveMapping ___m_chunkSaveMapping) { Remove(__instance, ___m_objectsByID, ___m_chunkSaveMapping); }
        }

        [HarmonyPatch(typeof(ZDOMan), "PrepareSave")]
        private static class BeforeWorldSave {
            /// <summary>
            /// This runs before save preparation, so the purge happens before the world is saved.
            /// </summary>
            private static void Prefix(ZDOMan __instance, System.Collections.Generic.Dictionary<ZDOID, ZDO> ___m_objectsByID, ChunkSaveMapping ___m_chunkSaveMapping) { Remove(__instance, ___m_objectsByID, ___m_chunkSaveMapping); }
        }
    }
}
