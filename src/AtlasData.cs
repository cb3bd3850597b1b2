/*
 * Holds the atlas as a list of circles on the ground plane, reads and writes it as JSON, and
 * decides from a table's age whether the table is ready. Every region, including each one read
 * from JSON, passes through Add, which drops non-finite or non-positive values and keeps one
 * circle for each exact centre.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LanbeNor;

internal readonly struct AtlasRegion
{
    [JsonConstructor]
    internal AtlasRegion(float x, float z, float radius) { X = x; Z = z; Radius = radius; }
    public float X { get; }
    public float Z { get; }
    public float Radius { get; }
}

internal sealed class AtlasData
{
    private readonly List<AtlasRegion> regions = [];
    internal IReadOnlyList<AtlasRegion> Regions => regions;
    internal void Add(AtlasRegion region)
    {
        if (float.IsNaN(region.X) || float.IsInfinity(region.X) ||
            float.IsNaN(region.Z) || float.IsInfinity(region.Z) ||
            float.IsNaN(region.Radius) || float.IsInfinity(region.Radius) || region.Radius <= 0) return;
        // An equal centre keeps the larger radius: adding (10, 20, 50) and then (10, 20, 80)
        // leaves radius 80, and a later radius of 30 is ignored.
        var index = regions.FindIndex(value => value.X == region.X && value.Z == region.Z);
        if (index < 0) regions.Add(region);
        else if (region.Radius > regions[index].Radius) regions[index] = region;
    }
    internal static AtlasData Read(string serialized)
    {
        var data = new AtlasData();
        // Null, empty or JSON null input gives an empty atlas.
        if (!string.IsNullOrEmpty(serialized))
            foreach (var region in JsonConvert.DeserializeObject<List<AtlasRegion>>(serialized) ?? [])
                data.Add(region);
        return data;
    }
    internal string Serialize() => JsonConvert.SerializeObject(regions);

    /// <summary>
    /// Non-finite or negative inputs are never ready; with a 1200 s day and 1.5 days, the age must
    /// reach 1800 s, and zero days accepts any age.
    /// </summary>
    internal static bool TableReady(double ageSeconds, float dayLength, float minimumDays)
        => !double.IsNaN(ageSeconds) && !double.IsInfinity(ageSeconds) && ageSeconds >= 0 &&
            !float.IsNaN(dayLength) && !float.IsInfinity(dayLength) && dayLength > 0 &&
            !float.IsNaN(minimumDays) && !float.IsInfinity(minimumDays) && minimumDays >= 0 &&
            ageSeconds >= dayLength * minimumDays;
}
