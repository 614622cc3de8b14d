/*
 * Plays sound effects through a fixed pool of AudioSource components on one object, picking clips
 * by SoundId from a SoundLibrary. Play and PlayAt both lead into PlayInternal. PlayInternal drops
 * a request when no clip exists, when the same id played too recently, or when too many sources
 * already play that id; otherwise it takes a source from FreeSource and sets it up. PlayAt adds a
 * stereo pan taken from where the world position falls across the camera view. Game state changes
 * switch the listener pause on and off, and entries flagged ignorePause keep sounding through it.
 */
using System;
using Firewall.Core;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Звуковой сервис. Клипы берутся по id из SoundLibrary — при отсутствии клипа игра звучит тихо,
    /// а не падает. На паузе слушатель останавливается; звуки с флагом ignorePause играют и при ней.
    /// </summary>
    [DefaultExecutionOrder(-90)]
    public class AudioManager : MonoBehaviour
    {
        [SerializeField] private SoundLibrary library;
        /// <summary>
        /// Pool size: each slot is one AudioSource added in Awake, so this caps how many sounds can
        /// overlap in total.
        /// </summary>
        [SerializeField, Min(4)] private int voices = 28;
        [Tooltip("Панорама по положению на экране (0 — звук всегда по центру)")]
        [SerializeField, Range(0f, 1f)] private float stereoSpread = 0.5f;

        /// <summary>
        /// sources and sourceIds are parallel arrays. sourceIds[i] is the id last started on
        /// sources[i] and stays set after the clip ends, so per-id counting also checks isPlaying.
        /// </summary>
        private AudioSource[] sources;
        private SoundId[] sourceIds;
        /// <summary>
        /// Last unscaled start time for each SoundId, indexed by the enum's integer value.
        /// </summary>
        private float[] lastPlayed;
        /// <summary>
        /// Round-robin cursor into sources, advanced by FreeSource.
        /// </summary>
        private int next;
        private Camera cam;
        /// <summary>
        /// Keeps the missing-clip warning to one per instance, however many ids lack clips.
        /// </summary>
        private bool missingWarned;

        public static AudioManager Instance { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Only this duplicate component is removed, and the return skips all setup below.
                Destroy(this);
                return;
            }

            Instance = this;

            sources = new AudioSource[voices];
            sourceIds = new SoundId[voices];
            for (int i = 0; i < voices; i++)
            {
                var s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                // Fully 2D with no doppler, so a world position can only affect the pan set in
                // PlayAt.
                s.spatialBlend = 0f;
                s.dopplerLevel = 0f;
                s.priority = 128;
                sources[i] = s;
            }

            int count = Enum.GetValues(typeof(SoundId)).Length;
            lastPlayed = new float[count];
            for (int i = 0; i < count; i++)
            {
                // With a start of -10, now - lastPlayed is at least 10 s on the first call, so a
                // first play passes any minInterval under 10 s.
                lastPlayed[i] = -10f;
            }

            // Cached here; PlayAt looks it up again if it is still null.
            cam = Camera.main;
            AudioListener.pause = false;
        }

        private void Start()
        {
            if (GameManager.Instance != null)
            {
                GameManager.Instance.OnStateChanged += OnState;
            }
        }

        private void OnDestroy()
        {
            if (Instance != this)
            {
                return;
            }

            Instance = null;
            // A listener left paused would mute every later source, so it is cleared when the
            // active instance goes away.
            AudioListener.pause = false;
            if (GameManager.Instance != null)
            {
                GameManager.Instance.OnStateChanged -= OnState;
            }
        }

        private void OnState(GameState s)
        {
            // Pausing the listener silences every source except those given ignoreListenerPause in
            // PlayInternal.
            AudioListener.pause = s == GameState.Paused;
        }

        public static void PlayUI(SoundId id)
        {
            if (Instance != null)
            {
                Instance.Play(id);
            }
        }

        public void Play(SoundId id, float volumeScale = 1f, float pitchScale = 1f)
        {
            PlayInternal(id, volumeScale, pitchScale, 0f);
        }

        public void PlayAt(SoundId id, Vector3 worldPos, float volumeScale = 1f, float pitchScale = 1f)
        {
            float pan = 0f;
            if (cam == null)
            {
                cam = Camera.main;
            }

            if (cam != null && stereoSpread > 0f)
            {
                float vx = cam.WorldToViewportPoint(worldPos).x;
                // Viewport x runs from 0 to 1 across the screen and is mapped to -1..1, then
                // scaled. For example, vx 0.75 with spread 0.5 gives 0.5 * 0.5 = 0.25, and an
                // off-screen vx of 1.4 clamps to 1 and gives 0.5.
                pan = Mathf.Clamp((vx - 0.5f) * 2f, -1f, 1f) * stereoSpread;
            }

            PlayInternal(id, volumeScale, pitchScale, pan);
        }

        private void PlayInternal(SoundId id, float volumeScale, float pitchScale, float pan)
        {
            SoundLibrary.Entry entry = library != null ? library.Get(id) : null;
            if (entry == null || entry.clips == null || entry.clips.Length == 0)
            {
                if (!missingWarned)
                {
                    Debug.LogWarning($"[AudioManager] Нет клипа для {id} (библиотека: FIREWALL/Build Audio).", this);
                    missingWarned = true;
                }

                return;
            }

            // Unscaled time keeps the throttle working while timeScale is 0.
            float now = Time.unscaledTime;
            if (now - lastPlayed[(int)id] < entry.minInterval)
            {
                return;
            }

            int playing = 0;
            for (int i = 0; i < sources.Length; i++)
            {
                if (sourceIds[i] == id && sources[i].isPlaying)
                {
                    playing++;
                }
            }

            // maxVoices caps simultaneous copies of one id; a request over the cap is dropped
            // instead of taking a source.
            if (playing >= entry.maxVoices)
            {
                return;
            }

            // One variant is picked at random; a null entry in the array drops this request.
            AudioClip clip = entry.clips[UnityEngine.Random.Range(0, entry.clips.Length)];
            if (clip == null)
            {
                return;
            }

            int slot = FreeSource();
            AudioSource src = sources[slot];
            // The timestamp is written only after every check has passed, so dropped requests do
            // not restart the throttle.
            lastPlayed[(int)id] = now;
            sourceIds[slot] = id;
            src.clip = clip;
            // Example: entry volume 0.8, volumeScale 0.5 and SfxVolume 1 give 0.4.
            src.volume = entry.volume * volumeScale * GameSettings.SfxVolume;
            src.pitch = UnityEngine.Random.Range(entry.pitchRange.x, entry.pitchRange.y) * pitchScale;
            src.panStereo = pan;
            src.ignoreListenerPause = entry.ignorePause;
            src.Play();
        }

        // Свободный источник, иначе — следующий по кругу.
        private int FreeSource()
        {
            // Scans starting from next so free sources are used in turn. With 28 sources and next
            // at 26, the order is 26, 27, 0, 1 and so on.
            for (int k = 0; k < sources.Length; k++)
            {
                int i = (next + k) % sources.Length;
                if (!sources[i].isPlaying)
                {
                    next = (i + 1) % sources.Length;
                    return i;
                }
            }

            // When every source is busy, the one at next is stopped mid-sound and reused, and the
            // cursor moves past it.
            int oldest = next;
            next = (next + 1) % sources.Length;
            sources[oldest].Stop();
            return oldest;
        }
    }
}
