/*
 * Keeps night-only, boss-gated spawns of listed creatures inside their home biomes. Before the
 * spawn system handles a non-event spawn list, the prefix asks NightSpawnRules for a reduced biome
 * mask for each entry. When any mask differs, it swaps in a copied list holding cloned entries, so
 * the original definitions are never modified.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace LanbeNor {
    /// <summary>Shared configuration so Plugin.cs can retain explicit initialization ownership.</summary>
    internal sealed class NightSpawnConfig {
        internal NightSpawnConfig(ConfigFile config) {
            DisableBossNightInvaders = config.BindConfig("Spawns", nameof(DisableBossNightInvaders), true, "Prevent the listed native boss-unlocked night invaders spawning outside their home biomes. Normal home-biome spawns, raids, fixed spawners and boss progression are preserved. Existing creatures are not removed.", synced: true);
        }
        internal ConfigEntry<bool> DisableBossNightInvaders { get; }
    }

    /// <summary>Clone only changed native spawn definitions; never mutate live rows or disable fixed spawners.</summary>
    [HarmonyPatch(typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList))]
    internal static class NightSpawnPatches {
        private static void Prefix(ref List<SpawnSystem.SpawnData> spawners, bool eventSpawners) {
            // Event spawn lists pass through unchanged, as does everything when the setting is
            // off.
            if (eventSpawners || !Plugin.NightSpawnConfig.DisableBossNightInvaders.Value) return;
            List<SpawnSystem.SpawnData> changed = null;
            for (var index = 0; index < spawners.Count; index++) {
                var spawner = spawners[index];
                if (!spawner.m_enabled || spawner.m_prefab == null) continue;
                var restricted = NightSpawnRules.RestrictBiomes(spawner.m_biome, Utils.GetPrefabName(spawner.m_prefab), spawner.m_requiredGlobalKey, spawner.m_spawnAtDay, spawner.m_spawnAtNight);
                if (restricted == spawner.m_biome) continue;
                // The list is copied only at the first change, so an unaffected list keeps its
                // original reference.
                changed ??= new List<SpawnSystem.SpawnData>(spawners);
                var copy = spawner.Clone();
                copy.m_biome = restricted;
                // A mask reduced to no biome also disables the clone.
                copy.m_enabled = restricted != 0;
                changed[index] = copy;
            }
            // Replacing the ref argument makes the original method use the copied list; the
            // caller's own list is left as it was.
            if (changed != null) spawners = changed;
        }
    }

    /// <summary>Pure data rule for boss-gated, night-only native creature spawners.</summary>
    internal static class NightSpawnRules {
        internal static Heightmap.Biome RestrictBiomes(Heightmap.Biome biomes, string prefab, string requiredKey, bool spawnAtDay, bool spawnAtNight) {
            // Only entries that spawn at night but not by day, and that need a global key starting
            // with "defeated_", are restricted. A null key fails this check.
            if (spawnAtDay || !spawnAtNight || requiredKey?.StartsWith("defeated_", StringComparison.Ordinal) != true) return biomes;
            var home = prefab switch {
                "Greydwarf" or "Greydwarf_Elite" or "Greydwarf_Shaman" => Heightmap.Biome.BlackForest,
                "Skeleton" => Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp,
                "Draugr" => Heightmap.Biome.Swamp,
                "Goblin" => Heightmap.Biome.Plains,
                "Seeker" or "SeekerBrood" or "Tick" => Heightmap.Biome.Mistlands,
                "Charred_Melee" or "Charred_Archer" => Heightmap.Biome.AshLands,
                _ => Heightmap.Biome.None,
            };
            // A Draugr entry allowed in BlackForest and Swamp narrows to Swamp alone. One allowed
            // only in Plains yields None, and the prefix then disables it. Unlisted prefabs keep
            // their mask.
            return home == Heightmap.Biome.None ? biomes : biomes & home;
        }
    }
}
