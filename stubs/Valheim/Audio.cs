// Stand-in for the game's audio managers: AudioMan (mixers, SFX volume, the active listener), MusicMan (the
// music source, its volume set each frame) and ZSFX (a sound effect's clips).
using UnityEngine;
using UnityEngine.Audio;

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    private static float s_sfxVolume = 1f;
    public AudioMixer m_masterMixer;
    public AudioMixerGroup m_ambientMixer, m_guiMixer;
    private AudioListener m_activeAudioListener;

    private void Awake() => instance = this;

    public static float GetSFXVolume() => s_sfxVolume;

    public AudioListener GetActiveAudioListener()
    {
        if (m_activeAudioListener == null || !m_activeAudioListener.isActiveAndEnabled)
            m_activeAudioListener = System.Array.Find(FindObjectsOfType<AudioListener>(), listener => listener.isActiveAndEnabled);
        return m_activeAudioListener;
    }
}

public partial class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public static float m_masterMusicVolume = 1f;
    private AudioSource m_musicSource;

    private void Awake()
    {
        instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.loop = true;
        m_musicSource.spatialBlend = 0f;
    }

    private void Update() => UpdateMusic(Time.deltaTime);

    /// <summary>
    /// This only copies the master volume to the looping source. It chooses, plays and fades no
    /// track, unlike the game's music manager.
    /// </summary>
    public void UpdateMusic(float dt)
    {
        m_musicSource.volume = m_masterMusicVolume;
    }
}

public partial class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}
