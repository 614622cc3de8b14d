// Stand-in for the Unity engine: audio components that keep their values and play a clip for its length; no sound. Not the engine.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>Stand-in: seconds a non-looping source stays playing (a blank clip has no data).</summary>
        public float length = 1f;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool ignoreListenerPause;
        public bool loop;
        public bool playOnAwake = true;
        public float dopplerLevel = 1f;
        public float panStereo;
        public float pitch = 1f;
        public float spatialBlend;
        public float volume = 1f;
        public int priority = 128;
        private AudioClip playing;
        private float started;

        public bool isPlaying => playing != null && (loop || Time.unscaledTime - started < playing.length);

        public void Play()
        {
            playing = clip;
            started = Time.unscaledTime;
        }

        public void Stop() => playing = null;
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
        public float lowpassResonanceQ = 1f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel = 0.5f;
    }

    public enum AudioReverbPreset
    {
        Off,
        User
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset;
        public float decayHFRatio, decayTime, density, diffusion, dryLevel, reflectionsDelay, reflectionsLevel;
        public float reverbDelay, reverbLevel, room, roomHF;
    }
}
