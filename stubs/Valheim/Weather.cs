// Stand-in for the game's weather: EnvMan (environments, the particle systems of the current one), EnvSetup,
// EnvZone (environment of the zone around the local player), MistEmitter, Thunder and EffectList.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public long m_dayLengthSec = 1200L;
    private GameObject[] m_currentPSystems;

    private void Awake()
    {
        instance = this;
        foreach (EnvSetup env in m_environments)
            SetParticleArrayEnabled(env.m_psystems, false);
    }

    // Each frame: the zone's environment, else the default one.
    private void Update()
    {
        string name = EnvZone.GetEnvironment();
        EnvSetup env = m_environments.Find(e => e.m_name == name) ?? m_environments.Find(e => e.m_default);
        if (env != null)
            SetEnv(env, 1f, 0f, 0f, 0f, Time.deltaTime);
    }

    public void AppendEnvironment(EnvSetup env) => m_environments.Add(env);

    // The environment's particle systems replace the current ones (the engine stand-in draws no fog or light).
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        if (m_currentPSystems == env.m_psystems)
            return;
        SetParticleArrayEnabled(m_currentPSystems, false);
        SetParticleArrayEnabled(env.m_psystems, true);
        m_currentPSystems = env.m_psystems;
    }

    private static void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject system in psystems ?? Array.Empty<GameObject>())
        {
            foreach (ParticleSystem particles in system.GetComponentsInChildren<ParticleSystem>(true))
                if (enabled) particles.Play(false); else particles.Stop(false);
            foreach (MistEmitter mist in system.GetComponentsInChildren<MistEmitter>(true))
                mist.enabled = enabled;
        }
    }
}

[Serializable]
public partial class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public float m_fogDensityDay = 0.001f, m_fogDensityNight = 0.001f, m_fogDensityMorning = 0.001f, m_fogDensityEvening = 0.001f;
    public GameObject[] m_psystems;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public partial class EnvZone : MonoBehaviour
{
    public string m_environment = "";

    // The environment of the zone whose collider holds the local player, or null outside every zone.
    public static string GetEnvironment()
    {
        Player player = Player.m_localPlayer;
        if (player != null)
            foreach (EnvZone zone in FindObjectsOfType<EnvZone>())
                if (zone.GetComponent<Collider>() is Collider area && area.bounds.Contains(player.transform.position))
                    return zone.m_environment;
        return null;
    }
}

public partial class MistEmitter : MonoBehaviour
{
    public ParticleSystem m_psystem;
}

public partial class Thunder : MonoBehaviour
{
    public GameObject m_thorPrefab;
    public EffectList m_thunderEffect = new EffectList();
}

[Serializable]
public partial class EffectList
{
    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();

    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
    }
}
