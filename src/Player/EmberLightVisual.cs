/*
 * Turns the Ember's light level into presentation: flame scale and jitter, body and core emission,
 * point lights and spark rate. Awake records the base values from materials, lights, particles and
 * the flame transform, and every later frame writes multiples of those bases. Event handlers from
 * EmberLight, EmberCombat and EmberHealth only store a target level or start short timers. Apply,
 * run each Update, smooths the level, samples the profile curves, and folds flicker, reaction
 * flashes, dimming and the victory ramp into every output. Start snaps the shown level to the
 * current one, so there is no fade-in on spawn.
 */
using Firewall.Systems;
using UnityEngine;
using UnityEngine.Rendering;

namespace Firewall.Player
{
    /// <summary>
    /// Визуальное состояние Ember напрямую отвечает количеству её света.
    /// Только представление: размер, градиент Emission, Point Light, мерцание,
    /// искры, вспышки реакций. Не задаёт физику, урон, поведение врагов.
    /// Реагирует на события состояния, а не опрашивает его каждый кадр.
    /// </summary>
    public class EmberLightVisual : MonoBehaviour
    {
        [SerializeField] private LightVisualProfile profile;
        [SerializeField] private EmberLight emberLight;
        [SerializeField] private EmberCombat combat;
        [SerializeField] private EmberHealth health;

        [Header("Цели визуала")]
        [Tooltip("Узел, который масштабируется и дрожит (дочерний Visual)")]
        [SerializeField] private Transform flame;
        [SerializeField] private Renderer bodyRenderer;
        [SerializeField] private Renderer coreRenderer;
        [SerializeField] private Light pointLight;
        [Tooltip("Мягкий свет для высоких объектов (деревья, дома): повторяет основной с долей яркости")]
        [SerializeField] private Light tallLight;
        [SerializeField, Range(0f, 1f)] private float tallLightRatio = 0.16f;
        [Tooltip("Цвет света: доля смешения цвета пламени с тёплым белым (зелень под рыжим светом выглядит тёмной)")]
        [SerializeField] private Color lightWarmWhite = new Color(1f, 0.86f, 0.68f);
        [SerializeField, Range(0f, 1f)] private float lightWhiteMix = 0.72f;
        [SerializeField] private ParticleSystem sparks;
        [Tooltip("Свойство цвета тела/ядра: _EmissionColor (Lit) или _BaseColor (Unlit с вертексным градиентом)")]
        [SerializeField] private string colorProperty = "_EmissionColor";

        [Header("Эффекты из пула")]
        [SerializeField] private GameObject restoreFlashPrefab;
        [SerializeField] private GameObject noLightPuffPrefab;

        /// <summary>
        /// Resolved in Awake from colorProperty, which falls back to _EmissionColor when the field
        /// is empty.
        /// </summary>
        private int EmissionId;
        /// <summary>
        /// One block is reused for both renderers. Each renderer's own block is read before
        /// writing, so other overrides it holds are kept and the shared material asset is left
        /// unchanged.
        /// </summary>
        private MaterialPropertyBlock block;

        /// <summary>
        /// Only the brightest channel is kept. The body's hue comes entirely from colorByLight,
        /// while the core keeps its original colour and is only scaled.
        /// </summary>
        private float baseBodyEmission;
        private Color baseCoreEmission;
        private float baseLightIntensity;
        private float baseLightRange;
        /// <summary>
        /// The smoothed multiplier from max-luminance upgrades, eased toward its target in Apply.
        /// </summary>
        private float shownMaxK = 1f;
        private float baseParticleRate;
        private Vector3 baseFlameScale;
        private Vector3 baseFlamePos;

        /// <summary>
        /// targetNorm is set by events; shownNorm follows it through SmoothDamp, with normVelocity
        /// as that function's state.
        /// </summary>
        private float targetNorm = 1f;
        private float shownNorm = 1f;
        private float normVelocity;
        private LightState state;

        /// <summary>
        /// Each reaction timer counts down by dt inside Apply, and its effect lasts only while it
        /// stays above zero.
        /// </summary>
        private float restoreTimer;
        private float restoreStrength;
        private float attackTimer;
        private float noLightTimer;
        private float noiseSeed;
        private float hitTimer;
        private bool victory;
        /// <summary>
        /// Rises from 0 to 1 at 0.8 per unscaled second, so it reaches full strength after 1.25 s.
        /// </summary>
        private float victoryK;

        public float ShownNormalized => shownNorm;

        private void Awake()
        {
            if (emberLight == null) emberLight = GetComponent<EmberLight>();
            if (combat == null) combat = GetComponent<EmberCombat>();
            if (health == null) health = GetComponent<EmberHealth>();
            block = new MaterialPropertyBlock();
            EmissionId = Shader.PropertyToID(string.IsNullOrEmpty(colorProperty) ? "_EmissionColor" : colorProperty);
            // This is a per-instance offset into Perlin noise, so separate embers flicker and
            // shake differently.
            noiseSeed = Random.value * 100f;

            if (bodyRenderer != null)
            {
                var c = bodyRenderer.sharedMaterial.GetColor(EmissionId);
                baseBodyEmission = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            }

            if (coreRenderer != null)
                baseCoreEmission = coreRenderer.sharedMaterial.GetColor(EmissionId);

            if (pointLight != null)
            {
                baseLightIntensity = pointLight.intensity;
                baseLightRange = pointLight.range;
            }

            // Only the constant rate mode is captured. Apply scales this value and writes it back
            // as a constant.
            if (sparks != null)
                baseParticleRate = sparks.emission.rateOverTime.constant;

            if (flame != null)
            {
                baseFlameScale = flame.localScale;
                baseFlamePos = flame.localPosition;
            }
        }

        /// <summary>
        /// The subscriptions here are mirrored exactly in OnDisable, so a disabled visual receives
        /// no events.
        /// </summary>
        private void OnEnable()
        {
            if (emberLight != null)
            {
                emberLight.OnLightChanged += HandleLightChanged;
                emberLight.OnStateChanged += HandleStateChanged;
                emberLight.OnRestored += HandleRestored;
            }

            if (combat != null)
            {
                combat.OnAttack += HandleAttack;
                combat.OnAttackFailedNoLight += HandleNoLight;
            }

            if (health != null) health.OnDamaged += HandleDamaged;
        }

        private void OnDisable()
        {
            if (emberLight != null)
            {
                emberLight.OnLightChanged -= HandleLightChanged;
                emberLight.OnStateChanged -= HandleStateChanged;
                emberLight.OnRestored -= HandleRestored;
            }

            if (combat != null)
            {
                combat.OnAttack -= HandleAttack;
                combat.OnAttackFailedNoLight -= HandleNoLight;
            }

            if (health != null) health.OnDamaged -= HandleDamaged;
        }

        private void HandleDamaged(float amount)
        {
            // For 0.22 s Apply dims emission, light and sparks to 35%, whatever the damage amount.
            hitTimer = 0.22f;
        }

        public void SetVictory()
        {
            victory = true;
        }

        private void Start()
        {
            if (emberLight != null)
            {
                targetNorm = shownNorm = emberLight.Normalized;
                state = emberLight.State;
            }

            // With dt 0, Apply sets shownNorm and shownMaxK straight to their targets, and the
            // timers are not advanced.
            Apply(0f);
        }

        private void HandleLightChanged(float current, float max)
        {
            // A non-positive max gives 0 instead of dividing by zero.
            targetNorm = max > 0f ? current / max : 0f;
        }

        private void HandleStateChanged(LightState oldState, LightState newState)
        {
            state = newState;
        }

        private void HandleRestored(float amount)
        {
            restoreTimer = profile.restoreFlashDuration;
            // The flash strength scales with the amount restored, clamped to 0.4 to 1. For
            // example, 8 gives 0.4, 12 gives 0.6, and 25 gives 1.
            restoreStrength = Mathf.Clamp(amount / 20f, 0.4f, 1f);

            if (restoreFlashPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(restoreFlashPrefab, transform.position + Vector3.up * 0.55f, Quaternion.identity);
        }

        private void HandleAttack(Vector3 dir)
        {
            attackTimer = profile.attackDuration;
        }

        private void HandleNoLight()
        {
            noLightTimer = profile.noLightDimDuration;

            if (noLightPuffPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(noLightPuffPrefab, transform.position + Vector3.up * 0.9f, Quaternion.identity);
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            if (victory)
            {
                // Victory runs on unscaled time, so the ramp and the visuals keep moving even when
                // Time.timeScale is 0.
                victoryK = Mathf.MoveTowards(victoryK, 1f, Time.unscaledDeltaTime * 0.8f);
                Apply(Mathf.Max(dt, Time.unscaledDeltaTime));
                return;
            }

            // When scaled time is paused, the visuals freeze on their last frame.
            if (dt <= 0f) return;
            Apply(dt);
        }

        private void Apply(float dt)
        {
            if (profile == null) return;

            shownNorm = dt > 0f
                ? Mathf.SmoothDamp(shownNorm, targetNorm, ref normVelocity, profile.smoothTime, Mathf.Infinity, dt)
                : targetNorm;

            // The profile curves are keyed on 0 to 1, so the smoothed level is clamped before
            // sampling.
            float lightLevel = Mathf.Clamp01(shownNorm);

            // Победа: пламя разгорается в последний раз. Поверх обычной кривой, без насыщения (HDR).
            float victoryBoost = 1f + victoryK * 0.6f;

            float t = Time.time;

            // Мерцание
            float freq = profile.flickerFrequencyByLight.Evaluate(lightLevel);
            // The flicker frequency multiplies time as a noise coordinate, so a higher value means
            // faster flicker.
            float amp = profile.flickerAmplitudeByLight.Evaluate(lightLevel);
            float noise = Mathf.PerlinNoise(noiseSeed, t * freq);
            // The noise is centred on 1 with a swing of plus or minus amp. With the default curve,
            // amp is 0.3 at empty light, giving about 0.7 to 1.3, and 0.03 at full light.
            float multiplier = 1f + (noise - 0.5f) * 2f * amp;

            // Вспышки реакций
            float flash = 0f;

            // k falls from 1 to 0 as the timer runs out. Squaring it makes the flash start at
            // restoreStrength and fade quickly.
            if (restoreTimer > 0f)
            {
                restoreTimer -= dt;
                float k = Mathf.Clamp01(restoreTimer / profile.restoreFlashDuration);
                flash = k * k * restoreStrength;
            }

            float attack = 0f;

            if (attackTimer > 0f)
            {
                attackTimer -= dt;
                // k rises from 0 to 1 over the attack, so sin(kπ) swells to 1 halfway through and
                // returns to 0.
                float k = 1f - Mathf.Clamp01(attackTimer / profile.attackDuration);
                attack = Mathf.Sin(k * Mathf.PI);
            }

            float dim = 1f;

            if (hitTimer > 0f)
            {
                hitTimer -= dt;
                dim = 0.35f;
            }

            // This runs after the hit check, so while a no-light pulse is active it overrides the
            // 0.35 hit dim. It dips toward noLightDim at its midpoint and then returns to 1.
            if (noLightTimer > 0f)
            {
                noLightTimer -= dt;
                float k = 1f - Mathf.Clamp01(noLightTimer / profile.noLightDimDuration);
                dim = Mathf.Lerp(1f, profile.noLightDim, Mathf.Sin(k * Mathf.PI));
            }

            // Размер тела (всегда дочерний Visual — корень коллайдера/героя не трогается)
            if (flame != null)
            {
                // Only 35% of the flicker swing reaches the scale. A multiplier of 1.1 becomes
                // 1.035, and a full-strength flash grows the flame by restoreFlashScale.
                float scale = profile.scaleByLight.Evaluate(lightLevel)
                              * (1f + (multiplier - 1f) * 0.35f)
                              * (1f + flash * profile.restoreFlashScale);

                Vector3 squash = Vector3.Lerp(Vector3.one, profile.attackSquash, attack);
                // victoryBoost adds up to 60% size. The squash is applied per axis, peaking when
                // attack reaches 1.
                flame.localScale = Vector3.Scale(baseFlameScale * (scale * victoryBoost), squash);

                // Дрожание
                float shake = state == LightState.LastSpark ? profile.lastSparkShake
                             : state == LightState.Critical ? profile.criticalShake
                             : 0f;

                Vector3 offset = Vector3.zero;

                // The shake amount is chosen from the light state: LastSpark beats Critical, and
                // any other state gives none. Each horizontal axis gets an independent noise
                // sample of about plus or minus shake, and the vertical axis stays at 0.
                if (shake > 0f)
                {
                    float sx = t * profile.shakeFrequency;
                    offset = new Vector3(Mathf.PerlinNoise(sx, noiseSeed) - 0.5f,
                                         0f,
                                         Mathf.PerlinNoise(noiseSeed, sx) - 0.5f) * (shake * 2f);
                }

                // The offset is applied to the base position each frame, so jitter never
                // accumulates.
                flame.localPosition = baseFlamePos + offset;
            }

            // Цвет и яркость
            float emissionMul = profile.emissionByLight.Evaluate(lightLevel) * multiplier * dim
                                * (1f + flash * (profile.restoreFlashEmission - 1f))
                                * (1f + attack * (profile.attackEmission - 1f));
            // Emission combines the curve, flicker, dim, flash and attack terms. For example,
            // attackEmission 1.5 at peak attack multiplies it by 1.5. Victory adds up to a further
            // 2.5 times and lerps the colour toward a warm gold.
            emissionMul *= 1f + victoryK * 1.5f;
            Color color = Color.Lerp(profile.colorByLight.Evaluate(lightLevel), new Color(1f, 0.85f, 0.5f), victoryK);

            if (bodyRenderer != null)
            {
                bodyRenderer.GetPropertyBlock(block);
                // The body gets the gradient colour times its base brightness; the core below
                // keeps its base colour.
                block.SetColor(EmissionId, color * (baseBodyEmission * emissionMul));
                bodyRenderer.SetPropertyBlock(block);
            }

            if (coreRenderer != null)
            {
                coreRenderer.GetPropertyBlock(block);
                block.SetColor(EmissionId, baseCoreEmission * emissionMul);
                coreRenderer.SetPropertyBlock(block);
            }

            if (pointLight != null)
            {
                // Улучшения на доп. свет: свет растёт → и яркость, и дальность тоже.
                // Множитель от роста максимума: 1 на базовом, растёт с силой и предом, сглаживается без резких ступенек.
                float maxK = 1f;

                if (emberLight != null && profile.referenceMaxLuminance > 0f)
                {
                    // The upgrade multiplier is based on the max luminance relative to the
                    // reference. For example, Max 150, reference 100 and factor 0.75 give 1 + 0.5
                    // × 0.75 = 1.375, clamped to the range 0.5 to maxBonusRangeCap.
                    maxK = Mathf.Clamp(1f + (emberLight.Max / profile.referenceMaxLuminance - 1f) * profile.maxBonusRangeFactor,
                                        0.5f, profile.maxBonusRangeCap);
                }

                // This is exponential easing at a rate of 3 per second, covering about 4.7% of the
                // gap in a 16 ms frame.
                shownMaxK = dt > 0f ? Mathf.Lerp(shownMaxK, maxK, 1f - Mathf.Exp(-3f * dt)) : maxK;

                // Intensity scales with shownMaxK raised to a power, so 1.375 with power 1.6 gives
                // about 1.66 times the brightness.
                pointLight.intensity = baseLightIntensity
                                       * profile.lightIntensityByLight.Evaluate(lightLevel)
                                       * multiplier * dim
                                       * Mathf.Pow(shownMaxK, profile.maxBonusIntensityPower)
                                       * (1f + flash * (profile.restoreFlashLight - 1f));

                // Victory triples intensity at full ramp, while range grows by up to 2.5 times.
                pointLight.intensity *= 1f + victoryK * 2f;

                pointLight.range = baseLightRange
                                   * profile.lightRangeByLight.Evaluate(lightLevel)
                                   * shownMaxK
                                   * (1f + flash * 0.15f)
                                   * (1f + victoryK * 1.5f);

                // Цвет света: тёплый, смешение с тёплым белым — зелень под красно-жёлтым светом выглядит тёмной
                pointLight.color = Color.Lerp(color, lightWarmWhite, lightWhiteMix);

                // Мягкий свет для высоких объектов — тот же цвет, тот же множитель дальности
                if (tallLight != null)
                {
                    // The soft light copies the main light's range and colour, and its intensity
                    // is a fixed fraction of the main light's.
                    tallLight.intensity = pointLight.intensity * tallLightRatio;
                    tallLight.range = pointLight.range;
                    tallLight.color = pointLight.color;
                }
            }

            // Искры
            if (sparks != null)
            {
                // The emission module is a handle onto the particle system, so assigning to the
                // copy changes the live emitter.
                var emission = sparks.emission;
                emission.rateOverTime = baseParticleRate * profile.particleRateByLight.Evaluate(lightLevel) * dim;
            }
        }
    }
}
