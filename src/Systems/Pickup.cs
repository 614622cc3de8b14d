/*
 * A dropped pickup that bobs, spins and, once the player is within range, homes in on them
 * horizontally with increasing speed. Once it is within collectRadius it applies its effect,
 * raises OnAnyCollected and goes back to the pool. If not magnetized, it counts down its ground
 * lifetime, blinks near the end and releases itself. A static Active list, kept up to date by
 * OnEnable and OnDisable, lets ExtinguishLight remove every light pickup at once. The collected
 * flag stops Update, Collect and ExtinguishLight from handling the same pickup twice.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Firewall.Core;
using Firewall.Player;

namespace Firewall.Systems
{
    /// <summary>
    /// Пикап, выпавший с убитого монстра (XP или свет). Визуал покачивается
    /// и кружится; вблизи игрока притягивается к нему, с земли исчезает с миганием.
    /// Подбор — при касании игрока, после чего пикап возвращается в пул.
    /// </summary>
    public class Pickup : MonoBehaviour, IPoolable
    {
        [SerializeField]
        private PickupType type;

        [Tooltip("Восстановление света / XP. Обычно задаётся при спавне.")]
        [SerializeField]
        private float value = 8f;

        [Header("Визуал")]
        [SerializeField]
        private Transform visual;

        [SerializeField]
        private GameObject collectEffectPrefab;

        // ---------------------------------------------------------------
        //  Подбор
        // ---------------------------------------------------------------

        [Header("Подбор")]
        [SerializeField]
        private bool magnet = true;

        [Tooltip("Дистанция касания, м")]
        [SerializeField, Min(0.1f)]
        private float collectRadius = 0.7f;

        [SerializeField, Min(0f)]
        private float magnetStartSpeed = 3f;

        [SerializeField, Min(0f)]
        private float magnetAcceleration = 30f;

        [Tooltip("Множитель радиуса подбора для опыта (XP притягивается издалека)")]
        [SerializeField, Min(0.1f)]
        private float xpRadiusMultiplier = 3f;

        [Header("Время жизни")]
        [Tooltip("0 = бесконечно")]
        [SerializeField, Min(0f)]
        private float groundLifetime = 30f;

        [SerializeField, Min(0f)]
        private float blinkTime = 3f;

        [Tooltip("Эффект угасания (волна тьмы)")]
        [SerializeField]
        private GameObject noLightPuff;

        [SerializeField]
        private float bobAmplitude = 0.12f;

        [SerializeField]
        private float bobFrequency = 2f;

        [SerializeField]
        private float spinSpeed = 120f;

        // ---------------------------------------------------------------
        //  Состояние
        // ---------------------------------------------------------------

        public PickupType Type => type;

        public float Value => value;

        /// <summary>
        /// Raised from Collect while the pickup is still active, so subscribers can read Type and
        /// Value. XP is credited only through this event.
        /// </summary>
        public static event Action<Pickup> OnAnyCollected;

        private UnityEngine.Renderer[] renderers;

        private Vector3 visualBasePos;

        /// <summary>
        /// Defaults to one so the scale formulas still work when no visual is assigned.
        /// </summary>
        private Vector3 visualBaseScale = Vector3.one;

        private float lifeTimer;

        private float magnetSpeed;

        private bool magnetized;

        private bool collected;

        /// <summary>
        /// Running bob time for this pickup; OnSpawned seeds it with a random offset.
        /// </summary>
        private float phase;

        // ---------------------------------------------------------------
        //  Активные пикапы — для ExtinguishLight без поиска по сцене.
        // ---------------------------------------------------------------

        private static readonly List<Pickup> Active = new List<Pickup>(256);

        /// <summary>
        /// SubsystemRegistration runs at the start of each play session, so handlers and list
        /// entries from an earlier session do not survive when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            OnAnyCollected = null;
            Active.Clear();
        }

        private void OnEnable() { Active.Add(this); }

        /// <summary>
        /// Deactivation through the pool or the fallback path both land here, which is why
        /// ExtinguishLight walks the list backwards.
        /// </summary>
        private void OnDisable() { Active.Remove(this); }

        // ---------------------------------------------------------------
        //  Жизненный цикл
        // ---------------------------------------------------------------

        private void Awake()
        {
            // Renderers are cached including inactive ones so that SetVisible can toggle all of
            // them for blinking.
            renderers = GetComponentsInChildren<UnityEngine.Renderer>(true);

            if (visual != null)
            {
                visualBasePos = visual.localPosition;
                visualBaseScale = visual.localScale;
            }
        }

        /// <summary>
        /// Тьма: разом гасит весь свет на земле (XP не трогает).
        /// </summary>
        public static void ExtinguishLight()
        {
            // Обход с конца: Release убирает пикап из списка.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Pickup pickup = Active[i];
                // Pickups already collected and XP pickups are left alone; only light-type pickups
                // are extinguished.
                if (pickup == null || pickup.collected || pickup.type == PickupType.XP)
                {
                    continue;
                }

                if (pickup.noLightPuff != null && ObjectPool.Instance != null)
                {
                    ObjectPool.Instance.Get(pickup.noLightPuff,
                        pickup.transform.position + Vector3.up * 0.4f, Quaternion.identity);
                }

                // Marked collected before release so that this pickup, if it stayed active, would
                // not be collected later in the frame.
                pickup.collected = true;
                pickup.Release();
            }
        }

        public void Init(PickupType pickupType, float amount)
        {
            type = pickupType;
            value = amount;
            if (visual != null)
            {
                // Init resets the scale because a reused instance may have been enlarged by
                // AddValue in its previous life.
                visual.localScale = visualBaseScale;
            }
        }

        // Слияние с другим пикапом: значение растёт, визуал увеличивается.
        public void AddValue(float amount)
        {
            value += amount;
            if (visual != null)
            {
                // The scale grows by 3% per unit of value and is capped at double. For example,
                // value 20 gives 1.6 times the base scale, and any value of about 33.3 or more
                // gives 2 times.
                visual.localScale = visualBaseScale * Mathf.Min(2f, 1f + value * 0.03f);
            }
            lifeTimer = groundLifetime;   // время жизни начинается заново
        }

        public bool IsCollectable => !collected && gameObject.activeInHierarchy;

        public void OnSpawned()
        {
            lifeTimer = groundLifetime;
            magnetized = false;
            collected = false;
            magnetSpeed = magnetStartSpeed;
            // A random starting phase between 0 and 10 seconds keeps neighbouring pickups from
            // bobbing in step.
            phase = UnityEngine.Random.value * 10f;
            SetVisible(true);
        }

        public void OnDespawned()
        {
        }

        private void Update()
        {
            GameManager gm = GameManager.Instance;

            // Nothing moves or expires while the game is not playing or there is no player; the
            // pickup just freezes in place.
            if (collected || gm == null || !gm.IsPlaying || gm.Player == null)
            {
                return;
            }

            float dt = Time.deltaTime;

            // --- Визуал: подъём-опускание и кручение ---
            if (visual != null)
            {
                phase += dt;
                // With the default frequency of 2 and amplitude of 0.12, the visual rises and
                // falls 0.12 m around its base two times per second.
                visual.localPosition = visualBasePos
                    + Vector3.up * (Mathf.Sin(phase * bobFrequency * Mathf.PI * 2f) * bobAmplitude);
                visual.Rotate(0f, spinSpeed * dt, 0f);
            }

            // --- Магнит ---
            Vector3 toPlayer = gm.Player.position - transform.position;
            // Zeroing y makes both the range check and the homing horizontal, so the pickup keeps
            // its height while it flies.
            toPlayer.y = 0f;
            float distSqr = toPlayer.sqrMagnitude;

            if (magnet && !magnetized)
            {
                // XP gets a larger radius. With the 2.5 m fallback radius and the default
                // multiplier of 3, XP starts homing at 7.5 m and other pickups at 2.5 m.
                float radius = GetPickupRadius(gm) * (type == PickupType.XP ? xpRadiusMultiplier : 1f);

                if (distSqr <= radius * radius)
                {
                    // Once magnetized, the pickup keeps homing even if the player moves out of
                    // range; the blink below stops, so it is shown again.
                    magnetized = true;
                    SetVisible(true);
                }
            }

            if (magnetized)
            {
                // Speed grows linearly from magnetStartSpeed. With the defaults, 3 plus 30 per
                // second gives 18 m/s after half a second.
                magnetSpeed += magnetAcceleration * dt;
                float dist = Mathf.Sqrt(distSqr);
                // The step is limited to the remaining distance, so the pickup lands on the player
                // instead of overshooting.
                float move = Mathf.Min(magnetSpeed * dt, dist);

                if (dist > 0.0001f)
                {
                    transform.position += toPlayer / dist * move;
                }

                // The remaining distance is worked out from the step instead of read again from
                // the transform, so the collect test below sees the new position.
                distSqr = (dist - move) * (dist - move);
            }

            // --- Касание: подбор ---
            if (distSqr <= collectRadius * collectRadius)
            {
                Collect(gm);
                return;
            }

            // --- Время жизни на земле ---
            if (groundLifetime > 0f && !magnetized)
            {
                lifeTimer -= dt;

                if (lifeTimer <= 0f)
                {
                    Release();
                }
                else
                {
                    // In the last blinkTime seconds the pickup flickers eight times per second and
                    // is shown 65% of each cycle. At lifeTimer 2.1 the fraction is 0.8, so it is
                    // shown; at 2.0 the fraction is 0, so it is hidden.
                    bool visible = lifeTimer > blinkTime
                        || Mathf.Repeat(lifeTimer * 8f, 1f) > 0.35f;

                    SetVisible(visible);
                }
            }
        }

        private static float GetPickupRadius(GameManager gm)
        {
            EmberLight emberLight = gm.PlayerLight;

            // Falls back to 2.5 m when the player light or its stats are missing.
            return emberLight != null && emberLight.Stats != null
                ? emberLight.Stats.PickupRadius
                : 2.5f;
        }

        private void Collect(GameManager gm)
        {
            // Set first, so Update and ExtinguishLight ignore this pickup from here on.
            collected = true;

            EmberLight emberLight = gm.PlayerLight;

            switch (type)
            {
                case PickupType.Spark:
                case PickupType.EliteSpark:
                    if (emberLight != null)
                    {
                        // Spark pickups scale their value by the stats multiplier, or by 1 with no
                        // stats; LightSource pickups below restore their raw value.
                        emberLight.Restore(
                            value * (emberLight.Stats != null ? emberLight.Stats.SparkRestoreMultiplier : 1f), true);
                    }

                    // Искра засчитывается независимо от множителя восстановления.
                    gm.Stats.AddSpark();
                    break;

                case PickupType.LightSource:
                    if (emberLight != null)
                    {
                        emberLight.Restore(value, true);
                    }
                    break;

                case PickupType.XP:
                    // Опыт начисляют подписчики OnAnyCollected.
                    break;
            }

            // The event fires before the effect and the release, while the pickup is still active
            // and its fields are intact.
            OnAnyCollected?.Invoke(this);

            if (collectEffectPrefab != null && ObjectPool.Instance != null)
            {
                ObjectPool.Instance.Get(
                    collectEffectPrefab,
                    transform.position + Vector3.up * 0.5f,
                    Quaternion.identity);
            }

            Release();
        }

        private void SetVisible(bool visible)
        {
            // Works with a missing renderer array and skips renderers that have been destroyed.
            int count = renderers != null ? renderers.Length : 0;

            for (int i = 0; i < count; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = visible;
                }
            }
        }

        private void Release()
        {
            // Without a pool, deactivating still runs OnDisable, so the pickup leaves the Active
            // list either way.
            if (ObjectPool.Instance != null)
            {
                ObjectPool.Instance.Release(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
