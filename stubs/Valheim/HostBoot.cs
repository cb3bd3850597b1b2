// Stand-in for the game's start-up: the host boot that makes the network/world singletons, the vanilla
// prefabs (each domain adds its own in HostBoot.<Domain>.cs) and the local player.
using SoftReferenceableAssets;
using UnityEngine;

public static partial class HostBoot
{
    // Inactive root of every vanilla prefab, so prefabs never wake up.
    public static GameObject PrefabRoot;
    private static ZNetScene s_scene;
    private static ObjectDB s_objectDB;

    static partial void BootCharacters();
    static partial void BootShips();
    static partial void BootUi();
    static partial void BootMap();
    static partial void SpawnLocalPlayer();

    public static void Start(string saveDataPath)
    {
        Utils.SaveDataPath = saveDataPath;
        PrefabRoot = new GameObject("_Prefabs");
        PrefabRoot.SetActive(false);
        new GameObject("_ZNet").AddComponent<ZNet>();
        new ZRoutedRpc();
        new ZDOMan();
        // ZNetScene and ObjectDB wake up once every domain has added its prefabs; ZoneSystem and Game
        // stay on inactive holders and are started here, once.
        var sceneHolder = Holder("_ZNetScene");
        s_scene = sceneHolder.AddComponent<ZNetScene>();
        var dbHolder = Holder("_ObjectDB");
        s_objectDB = dbHolder.AddComponent<ObjectDB>();
        ZoneSystem.instance = Holder("_ZoneSystem").AddComponent<ZoneSystem>();
        Game.instance = Holder("_Game").AddComponent<Game>();
        BootCharacters();
        BootShips();
        BootUi();
        BootMap();
        BootLocations();
        sceneHolder.SetActive(true);
        dbHolder.SetActive(true);
        ZoneSystem.instance.Start();
        Game.instance.Start();
        SpawnLocalPlayer();
    }

    private static GameObject Holder(string name)
    {
        var holder = new GameObject(name);
        holder.SetActive(false);
        return holder;
    }

    public static void AddPrefab(GameObject prefab)
    {
        prefab.transform.SetParent(PrefabRoot.transform, false);
        s_scene.m_prefabs.Add(prefab);
        if (prefab.GetComponent<ItemDrop>() != null) s_objectDB.m_items.Add(prefab);
    }

    // The Vendor_BlackForest location: a blank prefab whose child ForceField holds a mesh and a material.
    private static void BootLocations()
    {
        var vendor = new GameObject("Vendor_BlackForest");
        vendor.transform.SetParent(PrefabRoot.transform, false);
        var force = new GameObject("ForceField");
        force.transform.SetParent(vendor.transform, false);
        force.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            name = "forcefield",
            vertices = new[] { new Vector3(0, 1, 0), new Vector3(1, -1, 1), new Vector3(-1, -1, 1), new Vector3(0, -1, -1) },
            triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 3, 1, 1, 3, 2 },
        };
        force.AddComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Custom/ForceField")) { name = "ForceField" };
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = vendor.name, m_prefab = new SoftReference<GameObject>(vendor) });
    }
}
