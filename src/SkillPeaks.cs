/*
 * Keeps the highest observed level for each skill id and round-trips the table through JSON,
 * dropping invalid entries when reading.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LanbeNor;

internal sealed class SkillPeaks {
  private readonly Dictionary<int, float> levels = [];
  internal IReadOnlyDictionary<int, float> Levels => levels;

  internal void Observe(int skill, float position) {
    // Skill ids 0 and 999 and levels outside (0, 100] are ignored; otherwise a new level replaces
    // the stored one only when it is higher.
    if (skill == 0 || skill == 999 || float.IsNaN(position) || float.IsInfinity(position) || position <= 0 || position > 100) return;
    if (!levels.TryGetValue(skill, out var existing) || position > existing) levels[skill] = position;
  }

  internal static SkillPeaks Read(string serialized) {
    var peaks = new SkillPeaks();
    if (string.IsNullOrEmpty(serialized)) return peaks;
    // A JSON null becomes an empty table. Every entry passes through Observe, so excluded ids and
    // out-of-range levels are dropped.
    foreach (var entry in JsonConvert.DeserializeObject<Dictionary<int, float>>(serialized) ?? []) peaks.Observe(entry.Key, entry.Value);
    return peaks;
  }

  internal string Serialize() => JsonConvert.SerializeObject(levels);
}
