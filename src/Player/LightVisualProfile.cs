/*
 * Asset of tuning data for EmberLightVisual. Most curves are keyed on the shown light level from 0
 * to 1 and return a multiplier on the base value recorded in Awake. The plain floats set the
 * shake, reaction flashes, attack squash, no-light dimming and the upgrade bonus for light range
 * and intensity. It contains no logic beyond building the default colour gradient.
 */
using UnityEngine;

namespace Firewall.Player
{
    [CreateAssetMenu(menuName = "FIREWALL/Light Visual Profile", fileName = "LightVisualProfile")]
    public class LightVisualProfile : ScriptableObject
    {
        /// <summary>
        /// Builds four colour keys from dark red at 0 to pale gold at 1, with alpha held at 1
        /// across the whole range.
        /// </summary>
        private static Gradient DefaultColor()
        {
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.6f, 0.08f, 0.02f), 0f),
                    new GradientColorKey(new Color(1.0f, 0.3f, 0.04f), 0.35f),
                    new GradientColorKey(new Color(1.0f, 0.45f, 0.1f), 0.7f),
                    new GradientColorKey(new Color(1.0f, 0.6f, 0.22f), 1f)
                },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return g;
        }

        [Header("Плавность")]
        [Min(0.01f), Tooltip("Время сглаживания перехода к новому уровню света, с")]
        public float smoothTime = 0.35f;

        [Header("Размер тела")]
        public AnimationCurve scaleByLight = new AnimationCurve(
            new Keyframe(0f, 0.55f),
            new Keyframe(1f, 1f));

        /// <summary>
        /// Emission runs from 0.2 at empty light to 0.75 at full, before flicker, flashes and
        /// victory multiply it.
        /// </summary>
        [Header("Свечение материала (Emission)")]
        public AnimationCurve emissionByLight = new AnimationCurve(
            new Keyframe(0f, 0.2f),
            new Keyframe(0.5f, 0.5f),
            new Keyframe(1f, 0.75f));

        [Tooltip("Цвет пламени: тёмно-красный → оранжевый → бело-золотой")]
        public Gradient colorByLight = DefaultColor();

        [Header("Point Light")]
        public AnimationCurve lightIntensityByLight = new AnimationCurve(
            new Keyframe(0f, 0.25f),
            new Keyframe(1f, 1f));

        [Tooltip("Radiant = 1 (8.4 м), Last Spark ≈ 0.36 (~3 м)")]
        public AnimationCurve lightRangeByLight = new AnimationCurve(
            new Keyframe(0f, 0.36f),
            new Keyframe(1f, 1f));

        [Header("Дальность от максимума света (улучшения на доп. свет)")]
        [Min(1f), Tooltip("Максимум Luminance без улучшений — при нём множитель = 1")]
        public float referenceMaxLuminance = 100f;
        [Range(0f, 2f), Tooltip("Насколько сильно рост максимума увеличивает дальность: 1 — пропорционально, 0 — не влияет")]
        public float maxBonusRangeFactor = 0.75f;
        [Min(1f), Tooltip("Предел множителя дальности от улучшений")]
        public float maxBonusRangeCap = 2f;
        /// <summary>
        /// With the range multiplier capped at 2 and this power set to 1.6, intensity can reach
        /// about 3 times its base.
        /// </summary>
        [Range(0f, 2f), Tooltip("Яркость растёт как (множитель дальности)^степень — свет точечного источника падает как 1/d², без этого «дальше» не видно")]
        public float maxBonusIntensityPower = 1.6f;

        [Header("Искры вокруг тела")]
        public AnimationCurve particleRateByLight = new AnimationCurve(
            new Keyframe(0f, 0.15f),
            new Keyframe(1f, 1f));

        [Header("Мерцание (Perlin noise)")]
        [Tooltip("Амплитуда мерцания яркости/размера")]
        public AnimationCurve flickerAmplitudeByLight = new AnimationCurve(
            new Keyframe(0f, 0.3f),
            new Keyframe(0.25f, 0.14f),
            new Keyframe(0.5f, 0.05f),
            new Keyframe(1f, 0.03f));

        [Tooltip("Частота мерцания, Гц")]
        public AnimationCurve flickerFrequencyByLight = new AnimationCurve(
            new Keyframe(0f, 9f),
            new Keyframe(0.25f, 6f),
            new Keyframe(1f, 2f));

        [Header("Дрожание (Critical / Last Spark)")]
        [Tooltip("Смещение тела, м")]
        public float criticalShake = 0.03f;
        /// <summary>
        /// This applies only in the LastSpark state; other states use criticalShake or no shake.
        /// </summary>
        public float lastSparkShake = 0.06f;
        public float shakeFrequency = 22f;

        [Header("Вспышка при восстановлении")]
        public float restoreFlashDuration = 0.4f;
        public float restoreFlashScale = 0.18f;
        /// <summary>
        /// These are peak multipliers reached at the flash's start and scaled by restore strength,
        /// so 2.5 at strength 0.4 gives 1.6.
        /// </summary>
        public float restoreFlashEmission = 2.5f;
        public float restoreFlashLight = 1.8f;

        [Header("Атака")]
        public float attackDuration = 0.16f;
        /// <summary>
        /// The flame reaches this per-axis scale at the attack's midpoint: wider on x and z, and
        /// shorter on y.
        /// </summary>
        public Vector3 attackSquash = new Vector3(1.15f, 0.82f, 1.15f);
        public float attackEmission = 1.5f;

        [Header("Нет света для атаки")]
        public float noLightDimDuration = 0.35f;
        /// <summary>
        /// This is the brightness factor at the middle of the no-light pulse; the ends stay at 1.
        /// </summary>
        [Range(0f, 1f)]
        public float noLightDim = 0.45f;
    }
}
