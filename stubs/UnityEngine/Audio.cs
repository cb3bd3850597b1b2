// Stand-in for Unity's audio: clips carry their sample data sizes, sources keep their settings and report what
// they play through the host-facing event AudioSource.Played, and the host builds mixers with named groups.
using System;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly AudioMixerGroup[] groups;

        // Host-facing: each group is given by its path in the mixer, e.g. "Master", "Master/SFX".
        public AudioMixer(string name, params string[] groups)
        {
            this.name = name;
            this.groups = groups.Select(path => new AudioMixerGroup(this, path)).ToArray();
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath) => groups.Where(group => group.path.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        internal readonly string path;
        public AudioMixer audioMixer { get; }

        internal AudioMixerGroup(AudioMixer mixer, string path)
        {
            audioMixer = mixer;
            this.path = path;
            name = path.Substring(path.LastIndexOf('/') + 1);
        }
    }
}

namespace UnityEngine
{
    // VORBIS is not Unity's name (OGGVORBIS is); it is kept as an alias because src asks for it.
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, VORBIS = OGGVORBIS, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        // Host-facing: raised by every Play and PlayOneShot that sounds, so the host can see what played.
        public static event Action<AudioSource, AudioClip> Played;

        private bool playing;
        private float startedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Plays until stopped or disabled, or until a clip that does not loop has run its length.
        public bool isPlaying => playing && clip != null && isActiveAndEnabled && (loop || Time.time - startedAt < clip.length);

        // A disabled source does not play, as in Unity.
        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            playing = true;
            startedAt = Time.time;
            Played?.Invoke(this, clip);
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null && isActiveAndEnabled) Played?.Invoke(this, clip);
        }
    }

    public class AudioListener : Behaviour { }
}
