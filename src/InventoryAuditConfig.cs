/*
 * Binds three server-synced inventory audit settings under one config section: an on/off switch, a
 * checkpoint interval limited to 5–3600 seconds, and a logout wait limited to 0–10 seconds.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LanbeNor {
    /// <summary>Opt-out audit settings with explicit logout and checkpoint upper bounds.</summary>
    internal sealed class InventoryAuditConfig {
        internal InventoryAuditConfig(ConfigFile config) {
            Enabled = config.BindConfig("Inventory audit", nameof(Enabled), true,
                "Log inventory changes between sessions. Reports only; never refuses players or changes items.",
                synced: true);
            // The 5-second default equals the range's lower bound, so checkpoints cannot be
            // configured to run more often than the default.
            SnapshotIntervalSeconds = config.BindConfig("Inventory audit", nameof(SnapshotIntervalSeconds), 5f,
                "Checkpoint interval for crashes and connection loss. These comparisons are marked potentially stale.",
                synced: true, acceptableValues: new AcceptableValueRange<float>(5, 3600));
            LogoutTimeoutSeconds = config.BindConfig("Inventory audit", nameof(LogoutTimeoutSeconds), 2f,
                "Maximum seconds to wait for the server to persist the final saved inventory before leaving.",
                synced: true, acceptableValues: new AcceptableValueRange<float>(0, 10));
        }

        internal ConfigEntry<bool> Enabled { get; }
        internal ConfigEntry<float> SnapshotIntervalSeconds { get; }
        internal ConfigEntry<float> LogoutTimeoutSeconds { get; }
    }
}
