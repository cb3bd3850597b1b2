// Stand-in for the game's world: Vector2i, ZoneSystem (zones, chunks, locations, global keys), ChunkSaveMapping,
// SpawnSystem, EffectArea, Smelter, and SoftReferenceableAssets.SoftReference.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public partial class ZoneSystem : MonoBehaviour
{
    // A saved chunk: depth 0 is one zone, each depth doubles the side.
    public partial record struct ChunkIndex(int x, int y, byte depth);

    public partial class ZoneLocation
    {
        public string m_prefabName;
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public int m_hash;
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public float m_groundHeight;

    public void Start()
    {
        foreach (var location in m_locations) location.m_hash = location.m_prefabName.GetStableHashCode();
    }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public static ChunkIndex GetZonesChunk(Vector2i zone) => new ChunkIndex(zone.x, zone.y, 0);

    // The chunk of the given depth that holds a zone's chunk.
    public static ChunkIndex ChunkIndexFromIndexAndSize(ChunkIndex chunk, byte depth) => new ChunkIndex(chunk.x >> depth, chunk.y >> depth, depth);
}

public partial class ChunkSaveMapping
{
    public Dictionary<ZoneSystem.ChunkIndex, List<ZDOID>> Chunks = new Dictionary<ZoneSystem.ChunkIndex, List<ZDOID>>();
}

public partial class SpawnSystem : MonoBehaviour
{
    public partial class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "";
        public bool m_spawnAtDay = true;
        public bool m_spawnAtNight = true;

        public SpawnData Clone() => (SpawnData)MemberwiseClone();
    }

    // Host-set: whether it is night, and the biome at this spawn system's position.
    public static bool s_night;
    public Heightmap.Biome m_localBiome = Heightmap.Biome.Meadows;

    // Spawns one of each row that fits here and now, around the spawn system.
    public void UpdateSpawnList(List<SpawnData> spawners, DateTime currentTime, bool eventSpawners)
    {
        foreach (var spawner in spawners)
        {
            if (!spawner.m_enabled || spawner.m_prefab == null || (spawner.m_biome & m_localBiome) == 0) continue;
            if (s_night ? !spawner.m_spawnAtNight : !spawner.m_spawnAtDay) continue;
            if (!string.IsNullOrEmpty(spawner.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(spawner.m_requiredGlobalKey)) continue;
            Instantiate(spawner.m_prefab, transform.position + new Vector3(UnityEngine.Random.Range(-10f, 10f), 0f, UnityEngine.Random.Range(-10f, 10f)), Quaternion.identity);
        }
    }
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 0x10, NoMonsters = 0x20,
        WarmCozyArea = 0x40, PrivateProperty = 0x80
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    // The first registered area of the type whose enabled collider comes within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_allAreas.Find(area => (area.m_type & type) != 0 && area.m_collider != null && area.m_collider.enabled
            && area.m_collider.gameObject.activeInHierarchy && Vector3.Distance(area.m_collider.ClosestPoint(point), point) <= radius);
}

public partial class Smelter : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Seconds since the start time kept in the ZDO (ticks of network time); the owner moves the start time on.
    public double GetDeltaTime()
    {
        DateTime time = ZNet.instance.GetTime();
        DateTime start = new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_startTime, time.Ticks));
        double seconds = (time - start).TotalSeconds;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_startTime, time.Ticks);
        return seconds;
    }
}

namespace SoftReferenceableAssets
{
    // A reference to an asset that is loaded on demand; here the asset is at hand and Load/Release count users.
    public partial struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private int m_loads;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_loads = 0;
        }

        public bool IsValid => m_asset != null;
        public T Asset => m_loads > 0 ? m_asset : null;
        public void Load() => m_loads++;
        public void Release() => m_loads = Math.Max(0, m_loads - 1);
    }
}
