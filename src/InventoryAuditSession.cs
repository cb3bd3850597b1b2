/*
 * Holds one character's audit state for a session. The first Join compares the stored snapshot
 * with the joining inventory and logs any differences. Every accepted report then becomes the new
 * stored baseline. Checkpoints and logouts are accepted only for the character that joined, and
 * checkpoints are refused after a logout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace LanbeNor {
    /// <summary>Tracks one character's join, checkpoint and logout reports for a world.</summary>
    internal sealed class InventoryAuditSession {
        internal InventoryAuditSession(InventoryAuditStore store, long worldId, string platformId, Action<string> log) {
            this.store = store;
            this.worldId = worldId;
            this.platformId = platformId;
            this.log = log;
        }

        /// <summary>Returns whether the supplied current state was accepted as the new comparison baseline.</summary>
        internal bool Accept(InventoryAuditReportKind kind, long characterId, string name, IEnumerable<InventoryAuditItem> items) {
            // Any other report kind is ignored without changing state.
            if (kind != InventoryAuditReportKind.Join && kind != InventoryAuditReportKind.Checkpoint && kind != InventoryAuditReportKind.Logout) return false;
            // This refuses a second Join, any non-Join report before Join or for a different
            // character ID, and a Checkpoint after Logout. A repeated Logout is still accepted.
            if ((kind == InventoryAuditReportKind.Join && joined) || (kind != InventoryAuditReportKind.Join && (!joined || characterId != this.characterId || (kind == InventoryAuditReportKind.Checkpoint && finalized)))) return false;
            // Only a Logout snapshot is marked clean. A checkpoint snapshot is reported as
            // potentially stale when the next Join logs a difference.
            var current = new InventoryAuditSnapshot(items, kind == InventoryAuditReportKind.Logout, DateTime.UtcNow);
            if (kind == InventoryAuditReportKind.Join) {
                var previous = store.Read(worldId, platformId, characterId);
                if (previous != null) {
                    var changes = InventoryAuditData.Diff(previous, current);
                    if (changes.Count != 0) log(FormattableString.Invariant($"Inventory changed while away: character {JsonConvert.ToString(name)} (platform {JsonConvert.ToString(platformId)}, character ID {characterId.ToString(CultureInfo.InvariantCulture)}); previous snapshot {(previous.Clean ? "clean logout" : "potentially stale")} at {previous.CapturedUtc.ToString("o", CultureInfo.InvariantCulture)}; {InventoryAuditData.FormatDiff(changes)}"));
                }
            }
            // The write comes after the Join diff, so the older save is read before it is
            // overwritten. If Write throws, the joined, finalized and character fields stay as
            // they were.
            store.Write(worldId, platformId, characterId, current);
            joined = true;
            this.characterId = characterId;
            finalized = kind == InventoryAuditReportKind.Logout;
            return true;
        }

        private readonly InventoryAuditStore store;
        private readonly long worldId;
        private readonly string platformId;
        private readonly Action<string> log;
        private bool joined;
        private bool finalized;
        private long characterId;
    }
}
