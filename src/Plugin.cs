/*
 * Plugin entry point: creates the configuration objects listed here, then the feature objects,
 * then applies every Harmony patch in the assembly, and removes them on unload. Configs go into
 * static properties before PatchAll because patches read them through Plugin's statics. Atlas is
 * built after PatchAll and receives the Harmony instance. Update drives the inventory audit each
 * frame, and a second class in the file scales smelter-type processing deltas.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;
using Debug = System.Diagnostics.Debug;
using File = System.IO.File;
using BepInEx.Logging;

namespace LanbeNor {
  /// <summary>
  /// Every client must run this mod, with versions matching down to the patch number.
  /// </summary>
  [BepInPlugin(Guid, "LanbeNor", Version)]
  [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
  [BepInDependency("ZenDragon.ZenMap", "1.11.0")]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
  public sealed class Plugin : BaseUnityPlugin {
    /// <summary>Stable BepInEx identity for cross-mod compatibility.</summary>
    internal const string Guid = "evtetia.sysaro.tweaks";
    /// <summary>Release version.</summary>
    internal const string Version = "0.10.2";
    private Harmony harmony;
    internal static ExperienceConfig ExperienceConfig { get; private set; }
    internal static SkillRecoveryConfig SkillRecoveryConfig { get; private set; }
    internal static DeathAudioConfig DeathAudioConfig { get; private set; }
    internal static DeathAudio DeathAudio { get; private set; }
    internal static AtlasConfig AtlasConfig { get; private set; }
    internal static Atlas Atlas { get; private set; }
    internal static InventoryAuditConfig InventoryAuditConfig { get; private set; }
    internal static InventoryAudit InventoryAudit { get; private set; }
    internal static SanctuaryConfig SanctuaryConfig { get; private set; }
    internal static Sanctuary Sanctuary { get; private set; }
    internal static BossHealthConfig BossHealthConfig { get; private set; }
    internal static NightSpawnConfig NightSpawnConfig { get; private set; }
    internal static BloodMagicShieldConfig BloodMagicShieldConfig { get; private set; }
    internal static SailingConfig SailingConfig { get; private set; }
    internal static SailingMead SailingMead { get; private set; }
    internal static SailingMusic SailingMusic { get; private set; }
    internal static ProcessingConfig ProcessingConfig { get; private set; }
    internal static LegacyBellows LegacyBellows { get; private set; }
    internal static JotunMoldConfig JotunMoldConfig { get; private set; }
    internal static ManualLogSource Log { get; private set; }
    private void Awake() {
      ExperienceConfig = new(Config);
      SkillRecoveryConfig = new(Config);
      DeathAudioConfig = new(Config);
      AtlasConfig = new(Config);
      InventoryAuditConfig = new(Config);
      SanctuaryConfig = new(Config);
      BossHealthConfig = new(Config);
      NightSpawnConfig = new(Config);
      BloodMagicShieldConfig = new(Config);
      SailingConfig = new(Config);
      ProcessingConfig = new(Config);
      JotunMoldConfig = new(Config);
      // Log is assigned before any feature object is created or any patch applied, so those can
      // use Plugin.Log.
      Log = Logger;
      SailingMead = new SailingMead();
      Sanctuary = new Sanctuary(Info.Location);
      InventoryAudit = new InventoryAudit();
      DeathAudio = new DeathAudio(this);
      SailingMusic = new SailingMusic(this);
      LegacyBellows = new LegacyBellows();
      harmony = new Harmony(Guid);
      // This applies every Harmony-attributed class in the assembly, including the mold, spawn,
      // bellows and processing patches, which read the static configs set above.
      harmony.PatchAll(typeof(Plugin).Assembly);
      Atlas = new Atlas(harmony);
      Logger.LogInfo("LanbeNor loaded. Experience, skill recovery, blood magic shields, death audio, atlas, inventory audit, Sanctuary Stone, boss health, night spawn, sailing, processing and Jotun mold settings sync through Jotunn.");
    }
    /// <summary>
    /// Exceptions from Tick are logged as a warning rather than escaping Update.
    /// </summary>
    private void Update() { try { InventoryAudit.Tick(); } catch (Exception ex) { Logger.LogWarning("Could not checkpoint inventory: " + ex.Message); } }
    private void OnDestroy() {
      // The null-conditional calls tolerate a teardown after Awake failed partway and left later
      // fields unset.
      harmony?.UnpatchSelf();
      DeathAudio?.Dispose();
      Atlas?.Dispose();
      Sanctuary?.Dispose();
      SailingMead?.Dispose();
      SailingMusic?.Dispose();
      LegacyBellows?.Dispose();
    }
  }

  /// <summary>Shortens native smelter, kiln and oven deltas on their owning Valheim instance.</summary>
  [HarmonyPatch(typeof(Smelter), nameof(Smelter.GetDeltaTime))]
  internal static class Processing {
    private static void Postfix(ZNetView ___m_nview, ref double __result) {
      // Only the instance that owns a valid network view scales the delta, and non-positive or
      // infinite results pass through unchanged. A 10-second delta with a multiplier of 3 becomes
      // 30.
      if (___m_nview != null && ___m_nview.IsValid() && ___m_nview.IsOwner() && __result > 0 && !double.IsInfinity(__result))
        __result *= Plugin.ProcessingConfig.SpeedMultiplier.Value;
    }
  }
}
