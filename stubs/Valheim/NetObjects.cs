// Stand-in for the game's networked objects: ZDOID, ZDO (float/int/long values by key hash, with an owner), ZDOVars,
// ZDOMan (the world's ZDOs, their save and chunk mapping), ZNetView, ZRoutedRpc and ZNetScene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private int m_prefab;
    private long m_owner;
    private Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public bool Persistent { get; set; }

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => m_uid != ZDOID.None;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    // The 64 m zone holding the position (zone 0,0 is centred on the origin).
    public Vector2i GetSectorIndex() => new Vector2i(Mathf.FloorToInt((m_position.x + 32f) / 64f), Mathf.FloorToInt((m_position.z + 32f) / 64f));

    private static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out var value) ? value : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public bool GetFloat(int hash, out float value) => m_floats.TryGetValue(hash, out value);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);

    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;

    public void Save(ZPackage pkg)
    {
        // This stub saves only position, prefab, owner, persistence and the float, int and long
        // values, in its own layout. The game's ZDO also stores rotation, type flags, and vector,
        // quaternion, string and byte array values.
        pkg.Write(m_position);
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(Persistent);
        Save(pkg, m_floats, pkg.Write);
        Save(pkg, m_ints, pkg.Write);
        Save(pkg, m_longs, pkg.Write);
    }

    public void Load(ZPackage pkg)
    {
        m_position = pkg.ReadVector3();
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        Persistent = pkg.ReadBool();
        Load(pkg, m_floats, pkg.ReadSingle);
        Load(pkg, m_ints, pkg.ReadInt);
        Load(pkg, m_longs, pkg.ReadLong);
    }

    private static void Save<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (var pair in map)
        {
            pkg.Write(pair.Key);
            write(pair.Value);
        }
    }

    private static void Load<T>(ZPackage pkg, Dictionary<int, T> map, Func<T> read)
    {
        map.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) map[pkg.ReadInt()] = read();
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ChunkSaveMapping m_chunkSaveMapping = new ChunkSaveMapping();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    private List<ZDO> m_saveData;
    private uint m_nextUid;

    public ZDOMan()
    {
        instance = this;
        ZRoutedRpc.instance.Register<ZPackage>("DestroyZDO", RPC_DestroyZDO);
    }

    /// <summary>
    /// Here the session id is the current ZNet's uid, which counts up from 1 for each ZNet made and
    /// is 0 without one. In the game, ZDOMan holds its own generated session id.
    /// </summary>
    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), ++m_nextUid), position);
        zdo.SetOwner(GetSessionID());
        zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    // Only the owner destroys; the id waits in the send list for SendDestroyed.
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_uid = ZDOID.None;
    }

    // Tells every peer which objects were destroyed.
    public void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (var id in m_destroySendList)
        {
            pkg.Write(id.UserID);
            pkg.Write(id.ID);
        }
        m_destroySendList.Clear();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "DestroyZDO", pkg);
    }

    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        for (int i = pkg.ReadInt(); i > 0; i--)
            if (m_objectsByID.Remove(new ZDOID(pkg.ReadLong(), pkg.ReadUInt()), out var zdo)) zdo.m_uid = ZDOID.None;
    }

    // The world save: the persistent objects, chunk by chunk (each chunk: x, y, depth, its ZDOs).
    public void PrepareSave() => m_saveData = m_objectsByID.Values.Where(zdo => zdo.Persistent).ToList();

    /// <summary>
    /// This stub ignores version and always reads the chunked layout. In the game, loading the
    /// world's ZDOs depends on that version.
    /// </summary>
    public void Load(BinaryReader reader, int version) => ReadChunks(reader);

    // Chunks saved separately (same layout), loaded on top of the world.
    public void LoadChunks(BinaryReader reader) => ReadChunks(reader);

    private void ReadChunks(BinaryReader reader)
    {
        for (int chunks = reader.ReadInt32(); chunks > 0; chunks--)
        {
            var chunk = new ZoneSystem.ChunkIndex(reader.ReadInt32(), reader.ReadInt32(), reader.ReadByte());
            if (!m_chunkSaveMapping.Chunks.TryGetValue(chunk, out var ids)) m_chunkSaveMapping.Chunks[chunk] = ids = new List<ZDOID>();
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                var zdo = new ZDO(new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Vector3.zero);
                zdo.Load(new ZPackage(reader.ReadBytes(reader.ReadInt32())));
                m_objectsByID[zdo.m_uid] = zdo;
                ids.Add(zdo.m_uid);
            }
        }
    }
}

public partial class ZNetView : MonoBehaviour
{
    // The ZDO the next ZNetView takes instead of a new one (set by whoever spawns a saved object).
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO m_zdo;
    private Dictionary<int, Action<long, ZPackage>> m_functions;

    private void Awake()
    {
        m_functions = new Dictionary<int, Action<long, ZPackage>>();
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            return;
        }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        // In this stub only Persistent is copied onto the new ZDO, and m_distant is never applied.
        // The game also sets the ZDO's distant flag from it.
        m_zdo.Persistent = m_persistent;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), (sender, pkg) => f(sender, pkg.Read<T>()));

    // Runs the handler on the owner's side, with the sender's peer id.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method.GetStableHashCode(), out var handler)) return;
        var sender = ZNet.GetUID();
        var pkg = ZPackage.Of(parameters);
        ZNet.RunAs(ZNet.Find(m_zdo.GetOwner()), () => handler(sender, new ZPackage(pkg.GetArray())));
    }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    // The peer this instance belongs to (the ZNet current when it was made).
    private readonly ZNet m_net = ZNet.instance;

    public ZRoutedRpc() => instance = this;

    private void Add(string name, Action<long, ZPackage> f) => m_functions.Add(name.GetStableHashCode(), f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, (s, p) => f(s, p.Read<T>()));
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (s, p) => f(s, p.Read<T>(), p.Read<U>()));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, (s, p) => f(s, p.Read<T>(), p.Read<U>(), p.Read<V>()));
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, (s, p) => f(s, p.Read<T>(), p.Read<U>(), p.Read<V>(), p.Read<B>()));

    // Every peer is in this process and the handlers are registered once: the handler runs once, with the
    // sender's id (the current ZNet's), as the target's ZNet when it is one of this process's ZNets, else
    // (and for Everybody) as this instance's own ZNet.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var sender = ZNet.GetUID();
        var pkg = ZPackage.Of(parameters);
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var handler)) return;
        var target = targetPeerID == Everybody ? null : ZNet.Find(targetPeerID);
        ZNet.RunAs(target != null ? target : m_net, () => handler(sender, new ZPackage(pkg.GetArray())));
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
}
