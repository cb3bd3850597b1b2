/*
 * Turns carried items into a canonical snapshot, compares two snapshots into signed per-item
 * deltas, and stores one snapshot per world, platform identity and character as JSON. A snapshot
 * validates its rows and merges them by item and quality when it is constructed, so Diff can key
 * dictionaries by that pair. The store hashes the identity triple into a file name and writes
 * through a temporary file before swapping it in. On read, a missing file returns null and a
 * corrupt one throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace LanbeNor {
    /// <summary>One carried item identity with its quality and count.</summary>
    internal readonly struct InventoryAuditItem {
        [JsonConstructor]
        internal InventoryAuditItem(string item, int quality, int count) {
            Item = item;
            Quality = quality;
            Count = count;
        }

        public string Item { get; }
        public int Quality { get; }
        public int Count { get; }
    }

    /// <summary>A canonical, aggregated view of carried items. Identical rows from containers cannot cancel each other.</summary>
    internal sealed class InventoryAuditSnapshot {
        /// <summary>Creates canonical data with ordinal ordering that is independent of host culture and inventory row order.</summary>
        [JsonConstructor]
        internal InventoryAuditSnapshot(IEnumerable<InventoryAuditItem> items, bool clean, DateTime capturedUtc) {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (capturedUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("Inventory snapshot timestamp must be UTC.", nameof(capturedUtc));
            var raw = items.ToList();
            // Validation runs before grouping, so a single bad row rejects the whole snapshot.
            // Because the constructor is the JSON constructor, it also runs when Read deserializes
            // a saved file.
            if (raw.Any(item => string.IsNullOrWhiteSpace(item.Item) || item.Quality < 1 || item.Count < 1)) throw new ArgumentException("Inventory items require an identity, positive quality and positive count.", nameof(items));
            // Rows sharing an item and quality merge into one row with the summed count:
            // ("Wood",1,30) and ("Wood",1,20) become ("Wood",1,50). Checked addition throws
            // OverflowException instead of wrapping past int.MaxValue. Rows are ordered by name
            // with ordinal comparison, then by quality.
            Items = raw.GroupBy(item => Tuple.Create(item.Item, item.Quality)).OrderBy(group => group.Key.Item1, StringComparer.Ordinal).ThenBy(group => group.Key.Item2)
                .Select(group => new InventoryAuditItem(group.Key.Item1, group.Key.Item2, group.Aggregate(0, (total, item) => checked(total + item.Count)))).ToList().AsReadOnly();
            Clean = clean;
            CapturedUtc = capturedUtc;
        }

        public IReadOnlyList<InventoryAuditItem> Items { get; }
        public bool Clean { get; }
        public DateTime CapturedUtc { get; }
    }

    /// <summary>Compares snapshots by item identity and quality.</summary>
    internal static class InventoryAuditData {
        /// <summary>Returns every quantity delta between two snapshots in stable ordinal order.</summary>
        internal static IReadOnlyList<InventoryAuditItem> Diff(InventoryAuditSnapshot previous, InventoryAuditSnapshot current) {
            // ToDictionary cannot meet a duplicate key here, because each snapshot has already
            // merged its rows per item and quality.
            var before = previous.Items.ToDictionary(item => Tuple.Create(item.Item, item.Quality), item => item.Count);
            var after = current.Items.ToDictionary(item => Tuple.Create(item.Item, item.Quality), item => item.Count);
            // Every key from either side yields after minus before, with an absent side counted as
            // 0. For example, 50 wood before and 45 after gives -5, and an item present only
            // afterwards gives its full count. Zero deltas are dropped, so an unchanged inventory
            // returns an empty list.
            return before.Keys.Concat(after.Keys).Distinct().OrderBy(key => key.Item1, StringComparer.Ordinal).ThenBy(key => key.Item2)
                .Select(key => new InventoryAuditItem(key.Item1, key.Item2, (after.TryGetValue(key, out var added) ? added : 0) - (before.TryGetValue(key, out var subtracted) ? subtracted : 0)))
                .Where(item => item.Count != 0).ToList().AsReadOnly();
        }

        /// <summary>Formats deltas as signed counts with JSON-quoted item names and their quality.</summary>
        internal static string FormatDiff(IEnumerable<InventoryAuditItem> changes) =>
            string.Join(", ", changes.Select(item => $"{item.Count.ToString("+0;-0", CultureInfo.InvariantCulture)} {JsonConvert.ToString(item.Item)} (quality {item.Quality.ToString(CultureInfo.InvariantCulture)})"));
    }

    /// <summary>Atomic file persistence isolated from Valheim and Unity.</summary>
    internal sealed class InventoryAuditStore {
        private readonly string directory;

        internal InventoryAuditStore(string directory) { this.directory = directory; }

        /// <summary>Returns null only when no prior save exists. Corrupt files must not be treated as new characters.</summary>
        internal InventoryAuditSnapshot Read(long worldId, string platformId, long characterId) {
            var path = PathFor(worldId, platformId, characterId);
            // A missing file or directory returns null. Any other read or parse failure
            // propagates, including a file holding the JSON literal null.
            try { return JsonConvert.DeserializeObject<InventoryAuditSnapshot>(File.ReadAllText(path)) ?? throw new JsonSerializationException("Inventory snapshot cannot be null."); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>Replaces an existing snapshot atomically and deletes the temporary file on any write failure.</summary>
        internal void Write(long worldId, string platformId, long characterId, InventoryAuditSnapshot snapshot) {
            var path = PathFor(worldId, platformId, characterId);
            Directory.CreateDirectory(directory);
            // A random suffix gives each write its own temporary name, and FileMode.CreateNew
            // fails rather than overwrite an existing file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(snapshot));
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) also flushes intermediate OS buffers to disk before the file is
                    // swapped in.
                    stream.Flush(true);
                }
                // File.Replace requires an existing destination, so the first save uses Move
                // instead. The finally block deletes the temporary file if any step threw before
                // the swap.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        private string PathFor(long worldId, string platformId, long characterId) {
            if (string.IsNullOrWhiteSpace(platformId)) throw new ArgumentException("Inventory snapshot requires a platform identity.", nameof(platformId));
            // The triple is serialized as a JSON array before hashing so the field boundaries stay
            // unambiguous. The SHA-256 hex digest gives a fixed 64-character file name whatever
            // characters the platform ID contains.
            var key = JsonConvert.SerializeObject(new[] { worldId.ToString(CultureInfo.InvariantCulture), platformId, characterId.ToString(CultureInfo.InvariantCulture) });
            using (var sha = SHA256.Create()) return Path.Combine(directory, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "") + ".json");
        }
    }
}
