/*
 * Plays one looping music clip for the whole run and reshapes it by the player's light level,
 * pause and end state. OnLightChanged and OnState only store inputs. Update moves four smoothed
 * values (muffle, critical, pause, fade) toward their targets using unscaled time, and Apply turns
 * them into low-pass cutoff, reverb, distortion, volume and pitch. Apply also runs in Awake, so
 * the filters start in the open state before the first frame.
 */
using Firewall.Core;
using Firewall.Player;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Звук света: трек идёт весь забег; падение яркости приглушает и глушит его
    /// (AudioLowPassFilter + AudioReverbFilter + AudioDistortionFilter), рост света возвращает.
    /// Пауза — приглушение, конец забега — медленное затухание.
    /// </summary>
    [RequireComponent(typeof(AudioSource), typeof(AudioLowPassFilter), typeof(AudioReverbFilter))]
    [RequireComponent(typeof(AudioDistortionFilter))]
    public class MusicDirector : MonoBehaviour
    {
        [SerializeField] private EmberLight emberLight;
        [SerializeField] private AudioClip music;
        [Tooltip("Базовая громкость трека до настройки игрока")]
        [SerializeField] [Range(0f, 1f)] private float baseVolume = 0.8f;
        [SerializeField] [Min(0f)] private float fadeInTime = 2.5f;

        [Header("Свет ниже порога — приглушение")]
        [SerializeField] [Range(0f, 1f)] private float muffleThreshold = 0.5f;
        [Tooltip("Сила приглушения сразу под порогом (дальше растёт к критическому порогу)")]
        [SerializeField] [Range(0f, 1f)] private float muffleOnset = 0.75f;
        [SerializeField] private float muffledCutoff = 1100f;
        [SerializeField] [Range(0f, 1f)] private float muffledVolume = 0.55f;
        [Tooltip("Искажение (AudioDistortionFilter, 0–1)")]
        [SerializeField] [Range(0f, 1f)] private float muffledDistortion = 0.08f;
        [Tooltip("Лёгкая реверберация (мБ)")]
        [SerializeField] private float muffledRoom = -1800f;
        [Tooltip("Ослабление прямого звука в приглушённой зоне (мБ) — компенсирует хвост ревера")]
        [SerializeField] private float muffledDry = -350f;

        [Header("Критический свет — далеко и глухо")]
        [SerializeField] [Range(0f, 1f)] private float criticalThreshold = 0.2f;
        [SerializeField] private float criticalCutoff = 480f;
        [SerializeField] [Range(0f, 1f)] private float criticalVolume = 0.42f;
        [SerializeField] [Range(0.5f, 1f)] private float criticalPitch = 0.94f;
        [Tooltip("Уровень реверберации (мБ, 0 — максимум)")]
        [SerializeField] private float criticalRoom = -250f;
        [Tooltip("Ослабление прямого звука (мБ) — «играет где-то далеко»")]
        [SerializeField] private float criticalDry = -1700f;
        [SerializeField] [Min(0.1f)] private float criticalDecay = 5.5f;

        [Header("Плавность, с")]
        [SerializeField] [Min(0.05f)] private float muffleSmooth = 1.2f;
        [SerializeField] [Min(0.05f)] private float criticalSmooth = 0.9f;

        [Header("Пауза / конец забега")]
        [SerializeField] [Range(0f, 1f)] private float pauseVolume = 0.45f;
        [SerializeField] private float pauseCutoff = 2600f;
        [SerializeField] [Min(0.1f)] private float gameOverFade = 3.5f;

        /// <summary>
        /// The low-pass cutoff treated as fully open.
        /// </summary>
        private const float OpenCutoff = 22000f;

        private AudioSource source;
        private AudioLowPassFilter lowPass;
        private AudioReverbFilter reverb;
        private AudioDistortionFilter distortion;
        /// <summary>
        /// Light as a 0–1 fraction; it starts at 1 so the track begins unmuffled when no light is
        /// assigned.
        /// </summary>
        private float lightNorm = 1f;
        private float muffle;
        private float critical;
        private float pause;
        private float fade;
        private bool paused;
        private bool gameOver;
        private bool victory;

        private void Awake()
        {
            source = GetComponent<AudioSource>();
            lowPass = GetComponent<AudioLowPassFilter>();
            reverb = GetComponent<AudioReverbFilter>();
            distortion = GetComponent<AudioDistortionFilter>();
            source.clip = music;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            // Keeps the track running when the audio listener is paused; pausing is handled by the
            // pause blend instead.
            source.ignoreListenerPause = true;
            source.priority = 0;
            // Volume and fade both start at 0, so the track rises from silence over fadeInTime.
            source.volume = 0f;
            // The User preset lets the fields below take effect; decay time is set from
            // criticalDecay only here.
            reverb.reverbPreset = AudioReverbPreset.User;
            reverb.decayTime = criticalDecay;
            reverb.decayHFRatio = 0.45f;
            reverb.roomHF = -1400f;
            reverb.reflectionsLevel = -600f;
            reverb.reflectionsDelay = 0.04f;
            reverb.reverbLevel = 0f;
            reverb.reverbDelay = 0.06f;
            reverb.diffusion = 100f;
            reverb.density = 100f;
            Apply();
        }

        private void OnEnable()
        {
            if (emberLight != null)
            {
                emberLight.OnLightChanged += OnLightChanged;
                lightNorm = emberLight.Normalized;
            }
        }

        private void OnDisable()
        {
            if (emberLight != null) emberLight.OnLightChanged -= OnLightChanged;
            if (GameManager.Instance != null) GameManager.Instance.OnStateChanged -= OnState;
        }

        private void Start()
        {
            if (GameManager.Instance != null) GameManager.Instance.OnStateChanged += OnState;
            if (emberLight != null) lightNorm = emberLight.Normalized;
            if (music != null) source.Play();
        }

        private void OnLightChanged(float current, float max)
        {
            // A zero max counts as no light, which drives both the muffle and critical layers to
            // full.
            lightNorm = max > 0f ? current / max : 0f;
        }

        private void OnState(GameState s)
        {
            // Each flag follows the latest state, so leaving GameOver lets the fade climb back.
            paused = s == GameState.Paused;
            gameOver = s == GameState.GameOver;
            victory = s == GameState.Victory;
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            float muffleTarget = 0f;
            float criticalTarget = 0f;
            if (!victory)
            {
                // Between the thresholds, muffle rises from muffleOnset to 1: light 0.35 with
                // thresholds 0.5 and 0.2 gives InverseLerp 0.5 and a target of 0.875. Below 0.2
                // the critical layer is added as well. Victory keeps both targets at 0.
                if (lightNorm < muffleThreshold)
                    muffleTarget = Mathf.Lerp(muffleOnset, 1f, Mathf.InverseLerp(muffleThreshold, criticalThreshold, lightNorm));
                if (lightNorm < criticalThreshold) criticalTarget = 1f;
            }
            // A full 0→1 change takes muffleSmooth seconds, or criticalSmooth for the critical
            // value; pause takes 0.25 s.
            muffle = Mathf.MoveTowards(muffle, muffleTarget, dt / muffleSmooth);
            critical = Mathf.MoveTowards(critical, criticalTarget, dt / criticalSmooth);
            pause = Mathf.MoveTowards(pause, paused ? 1f : 0f, dt * 4f);
            float fadeTarget = gameOver ? 0f : 1f;
            // fadeInTime may be 0, so its rate is bounded by a 0.05 s minimum.
            float fadeRate = gameOver ? 1f / gameOverFade : 1f / Mathf.Max(0.05f, fadeInTime);
            fade = Mathf.MoveTowards(fade, fadeTarget, dt * fadeRate);
            Apply();
        }

        private void Apply()
        {
            // S-кривые: приглушение и критический слой не начинаются «рывком» у порога
            float p = Smooth(muffle);
            float c = Smooth(critical);
            // cutoff в log-шкале
            float logCut = Mathf.Lerp(Mathf.Log(OpenCutoff), Mathf.Log(muffledCutoff), p);
            logCut = Mathf.Lerp(logCut, Mathf.Log(criticalCutoff), c);
            // Min lets pause only lower the cutoff, never open up a muffled one.
            logCut = Mathf.Min(logCut, Mathf.Lerp(Mathf.Log(OpenCutoff), Mathf.Log(pauseCutoff), pause));
            lowPass.cutoffFrequency = Mathf.Exp(logCut);
            lowPass.lowpassResonanceQ = 1f + c * 0.6f;

            // Reverb is switched off entirely when both layers are near zero.
            reverb.enabled = c > 0.001f || p > 0.001f;
            // room: sqrt-кривые — реверберация вступает быстрее
            float muffledRoomNow = Mathf.Lerp(-10000f, muffledRoom, Mathf.Sqrt(p));
            reverb.room = Mathf.Lerp(muffledRoomNow, criticalRoom, Mathf.Sqrt(c));
            // dry: прямой звук ослабляется в приглушённой и сильнее в критической зоне
            reverb.dryLevel = Mathf.Lerp(Mathf.Lerp(0f, muffledDry, p), criticalDry, c);
            // The reverb level rises from −600 to +600 mB with the critical layer.
            reverb.reverbLevel = Mathf.Lerp(-600f, 600f, c);

            // искажение только в приглушённой зоне и вне критической
            float dist = Mathf.Lerp(0f, muffledDistortion, p) * (1f - c);
            distortion.enabled = dist > 0.001f;
            distortion.distortionLevel = dist;

            // Example: full muffle gives 0.55 and full critical gives 0.42. Pause then multiplies
            // by 0.45, and baseVolume, fade and the player's music setting scale the result.
            float v = Mathf.Lerp(1f, muffledVolume, p);
            v = Mathf.Lerp(v, criticalVolume, c);
            v *= Mathf.Lerp(1f, pauseVolume, pause);
            source.volume = baseVolume * v * fade * GameSettings.MusicVolume;
            // Pitch drops toward criticalPitch as the critical layer rises.
            source.pitch = Mathf.Lerp(1f, criticalPitch, c);
        }

        /// <summary>
        /// Smoothstep without clamping; its inputs stay within 0–1 because their MoveTowards
        /// targets lie in that range.
        /// </summary>
        private static float Smooth(float x) => x * x * (3f - 2f * x);
    }
}
