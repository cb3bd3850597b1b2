// Stand-in for the game's ship, sea, weather, audio and HUD content: the singletons (EnvMan with its Clear and
// ThunderStorm environments, the sea, Hud, AudioMan, MusicMan) and the vanilla prefabs VikingShip,
// VikingShip_Ashlands and lightningAOE, with the Thunder object, its Thor lightning and sfx_thunder.
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public static partial class HostBoot
{
    // The game's loaded particle shader; held here so Resources.FindObjectsOfTypeAll<Shader>() keeps finding it.
    public static Shader ParticleShader;

    static partial void BootShips()
    {
        ParticleShader = new Shader("Particle Standard Unlit", "_Color", "_MainTex");
        GameObject aoe = new GameObject("lightningAOE");
        AddPrefab(aoe);
        aoe.AddComponent<ZNetView>();
        GameObject lighting = Child(aoe, "Lighting");
        lighting.AddComponent<ParticleSystem>();
        lighting.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(ParticleShader) { name = "lightning_bolt" };

        // Thor's lightning template and the thunder sound, as the ThunderStorm's Thunder object holds them.
        GameObject thor = Child(PrefabRoot, "lightning_thor");
        GameObject thorParticles = Child(thor, "Particle System");
        thorParticles.AddComponent<ParticleSystem>();
        thorParticles.AddComponent<ParticleSystemRenderer>().sharedMaterials = new[] { new Material(ParticleShader) { name = "thor_particles" }, new Material(ParticleShader) { name = "thor_trail" } };
        GameObject sfx = Child(PrefabRoot, "sfx_thunder");
        sfx.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create("thunder1", 88200, 1, 44100, false), AudioClip.Create("thunder2", 88200, 1, 44100, false) };

        GameObject weather = new GameObject("_EnvMan");
        weather.SetActive(false);
        EnvMan envMan = weather.AddComponent<EnvMan>();
        envMan.m_dayLengthSec = 1800L;
        GameObject storm = Child(weather, "Thunder");
        Thunder thunder = storm.AddComponent<Thunder>();
        thunder.m_thorPrefab = thor;
        thunder.m_thunderEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sfx } };
        envMan.m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true, m_psystems = new[] { Mist(weather, "FogClouds"), Mist(weather, "GroundMist"), Mist(weather, "OceanMist") } });
        envMan.m_environments.Add(new EnvSetup { m_name = "ThunderStorm", m_fogDensityDay = 0.01f, m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.01f, m_fogDensityEvening = 0.01f, m_psystems = new[] { storm } });
        weather.SetActive(true);

        // The sea: one deep water volume at height 30.
        GameObject sea = new GameObject("_Ocean");
        sea.transform.position = new Vector3(0f, 30f, 0f);
        BoxCollider seaBox = sea.AddComponent<BoxCollider>();
        seaBox.isTrigger = true;
        seaBox.size = new Vector3(8192f, 400f, 8192f);
        WaterVolume water = sea.AddComponent<WaterVolume>();
        water.m_waterSurface = Child(sea, "WaterSurface").AddComponent<MeshRenderer>();
        water.m_waterSurface.sharedMaterial = new Material(new Shader("Custom/Water", "_WaterTime", "_depth")) { name = "water" };

        // The HUD's ship throttle: three fast-forward arrows 20 apart and one backward arrow.
        Hud hud = new GameObject("_Hud").AddComponent<Hud>();
        hud.m_rootObject = Child(hud.gameObject, "hudroot");
        hud.m_shipHudRoot = Child(hud.m_rootObject, "ShipHud");
        hud.m_shipHudRoot.SetActive(false);
        hud.m_rudderFastForward = Child(hud.m_shipHudRoot, "FastForward");
        for (int i = 1; i <= 3; i++)
            Arrow(hud.m_rudderFastForward, 20f * i);
        hud.m_rudderBackward = Child(hud.m_shipHudRoot, "Backward");
        Arrow(hud.m_rudderBackward, -20f);

        AudioMan audio = new GameObject("_AudioMan").AddComponent<AudioMan>();
        audio.m_masterMixer = new AudioMixer("Master", "Master", "Master/SFX", "Master/Ambient", "Master/GUI", "Master/Music");
        audio.m_ambientMixer = audio.m_masterMixer.FindMatchingGroups("Ambient")[0];
        audio.m_guiMixer = audio.m_masterMixer.FindMatchingGroups("GUI")[0];
        new GameObject("_Main Camera").AddComponent<AudioListener>();
        new GameObject("_MusicMan").AddComponent<MusicMan>();

        AddShip("VikingShip", 1f, 9.632072f, 3.1745f);
        AddShip("VikingShip_Ashlands", 1.25f, 8.891129f, 2.5128f);
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position = default)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child;
    }

    // A weather particle system with emitted particles and its mist emitter.
    private static GameObject Mist(GameObject parent, string name)
    {
        GameObject system = Child(parent, name);
        ParticleSystem particles = Child(system, "Particle System").AddComponent<ParticleSystem>();
        particles.Emit(100);
        system.AddComponent<MistEmitter>().m_psystem = particles;
        return system;
    }

    private static void Arrow(GameObject parent, float y)
    {
        GameObject arrow = new GameObject("arrow", typeof(RectTransform));
        arrow.transform.SetParent(parent.transform, false);
        arrow.AddComponent<Image>().rectTransform.anchoredPosition = new Vector2(0f, y);
    }

    // A ship sized by scale; its drag and rowing force make a full sail in calm water settle at fullSpeed and rowing at rowSpeed.
    private static void AddShip(string name, float scale, float fullSpeed, float rowSpeed)
    {
        GameObject root = new GameObject(name);
        AddPrefab(root);
        root.AddComponent<Rigidbody>();
        root.AddComponent<ZNetView>();
        Ship ship = root.AddComponent<Ship>();
        ship.m_shipControlls = root.AddComponent<ShipControlls>();
        ship.m_shipControlls.m_ship = ship;
        ship.m_dampingForward = ship.m_sailForceFactor / (fullSpeed * fullSpeed);
        ship.m_backwardForce = ship.m_dampingForward * rowSpeed * rowSpeed;
        ship.m_floatCollider = Child(root, "FloatCollider").AddComponent<BoxCollider>();
        ship.m_floatCollider.size = new Vector3(4f, 1f, 16f) * scale;
        ship.m_floatCollider.isTrigger = true;
        Hull(root, "hullcullider", Vector3.zero, new Vector3(4f, 2f, 12f) * scale);
        Hull(root, "front_collider", new Vector3(0f, 0.5f, 7f) * scale, new Vector3(3f, 2f, 3f) * scale);
        Hull(root, "aft_collider", new Vector3(0f, 0.5f, -7f) * scale, new Vector3(3f, 2f, 3f) * scale);
        // The mast object sits at the mast top, its collider reaching down to the deck.
        ship.m_mastObject = Child(root, "mast", new Vector3(0f, 11f, 0f) * scale);
        BoxCollider mast = ship.m_mastObject.AddComponent<BoxCollider>();
        mast.center = new Vector3(0f, -5f, 0f) * scale;
        mast.size = new Vector3(0.4f, 10f, 0.4f) * scale;
    }

    // A convex mesh collider on a box mesh (corner i has bit 0 for +x, bit 1 for +y, bit 2 for +z).
    private static void Hull(GameObject ship, string name, Vector3 position, Vector3 size)
    {
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = Vector3.Scale(size / 2f, new Vector3((i & 1) != 0 ? 1f : -1f, (i & 2) != 0 ? 1f : -1f, (i & 4) != 0 ? 1f : -1f));
        int[] quads = { 0, 2, 3, 1, 4, 5, 7, 6, 0, 1, 5, 4, 2, 6, 7, 3, 0, 4, 6, 2, 1, 3, 7, 5 };
        int[] triangles = new int[36];
        for (int q = 0; q < 6; q++)
        {
            int a = quads[q * 4], b = quads[q * 4 + 1], c = quads[q * 4 + 2], d = quads[q * 4 + 3];
            new[] { a, b, c, a, c, d }.CopyTo(triangles, q * 6);
        }
        Mesh box = new Mesh { name = name, vertices = corners, triangles = triangles };
        MeshCollider hull = Child(ship, name, position).AddComponent<MeshCollider>();
        hull.sharedMesh = box;
        hull.convex = true;
    }
}
