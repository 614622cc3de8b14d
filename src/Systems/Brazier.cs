/*
 * A checkpoint brazier that the player lights by standing within igniteRadius while
 * MapEvents.IsDark is true. Once lit, it heals the player's light inside zoneRadius until burn
 * runs out or darkness ends. Update works as a two-state machine (unlit: cooldown and charging,
 * lit: burning) and runs only while the GameManager reports play with a player. Ignite and
 * Extinguish set the timers and leave the visuals to SetLit. OnEnable and OnDisable keep the
 * static All registry current, and Nearest and AnyCovers read it for other systems, with
 * ExtraCover adding an outside coverage test.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Контрольная точка: заржавелая жаровня. Во время тьмы стоишь рядом — разгорается,
    /// пока стоишь; готово — вспыхивает и на время горения даёт зону света,
    /// в которой восстанавливается свет игрока. Выгорела — перезарядка.
    /// Тьма закончилась — гаснет сразу, без перезарядки.
    /// </summary>
    public class Brazier : MonoBehaviour
    {
        [SerializeField, Min(0.5f)] private float igniteRadius = 2.2f;
        /// <summary>
        /// Seconds of continuous presence needed to fill progress from 0 to 1. Away from the
        /// brazier, progress drains at 1 per second, so with igniteTime 1, standing 0.6 s and then
        /// leaving for 0.3 s leaves progress at 0.3.
        /// </summary>
        [SerializeField, Min(0.1f)] private float igniteTime = 1f;
        [SerializeField, Min(1f)]   private float zoneRadius = 12f;
        [SerializeField, Min(1f)]   private float burnDuration = 75f;
        /// <summary>
        /// Set only by Extinguish and counted down only while unlit; the end-of-darkness path
        /// zeroes it again.
        /// </summary>
        [SerializeField, Min(0f)]   private float relightCooldown = 12f;
        [Tooltip("Восстановление света в зоне, ед./с"), SerializeField, Min(0f)]
        private float regenPerSecond = 2f;
        [SerializeField] private float litIntensity = 8f;
        [Tooltip("Слабое тление холодной жаровни во время тьмы (интенсивность света)"), SerializeField, Min(0f)]
        private float hintIntensity = 1.6f;
        [SerializeField] private float markerBob = 0.35f;

        [Header("Визуал")]
        [SerializeField] private ParticleSystem fire;
        [SerializeField] private Light fireLight;
        [SerializeField] private Transform zoneRing;
        [Tooltip("Тлеющие угли — растут, пока Ember разжигает")]
        [SerializeField] private Transform embers;
        [Tooltip("Объёмный ореол огня — виден, пока жаровня горит")]
        [SerializeField] private GameObject halo;
        [Tooltip("Стрелка над холодной жаровней во время волны тьмы")]
        [SerializeField] private Transform marker;

        /// <summary>
        /// progress is clamped to [0,1], and burn counts down only while lit. cooldown may dip
        /// below zero, which is harmless because every check uses &lt;= 0.
        /// </summary>
        private float progress, burn, cooldown;
        /// <summary>
        /// Authored scale and position are captured once, so the per-frame animations multiply a
        /// fixed base instead of compounding.
        /// </summary>
        private Vector3 ringScale, embersScale, markerPos;

        public bool IsLit { get; private set; }
        public float ZoneRadius => zoneRadius;

        // ---- реестр ----
        public static readonly List<Brazier> All = new();
        /// <summary>
        /// Clearing the registry and subscribers at subsystem registration stops instances and
        /// handlers from an earlier play session lingering when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            OnAnyLit = null;
            ExtraCover = null;
        }

        /// <summary>Сработала, когда жаровня только что вспыхнула.</summary>
        public static event System.Action<Brazier> OnAnyLit;

        /// <summary>
        /// The base values must be captured before SetLit(false), because SetLit scales embers by
        /// embersScale, which would still be zero here.
        /// </summary>
        private void Awake()
        {
            if (zoneRing != null) ringScale = zoneRing.localScale;
            if (embers != null) embersScale = embers.localScale;
            if (marker != null)
            {
                markerPos = marker.localPosition;
                marker.gameObject.SetActive(false);
            }
            SetLit(false);
        }

        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        /// <summary>
        /// Only horizontal distance counts, and the edge is inclusive. With zoneRadius 12, an
        /// offset of (9, 5, 9) gives 162 &gt; 144, so that point is not covered.
        /// </summary>
        public bool Covers(Vector3 p)
        {
            if (!IsLit) return false;
            var d = p - transform.position;
            d.y = 0f;
            return d.sqrMagnitude <= zoneRadius * zoneRadius;
        }

        /// <summary>Ближайшая жаровня к точке. Горящие считаются ближе.</summary>
        public static Brazier Nearest(Vector3 p)
        {
            Brazier best = null;
            float bestD = float.MaxValue;
            foreach (var b in All)
            {
                // A lit brazier is weighted at half its squared distance, so one lit at 10 m (key
                // 50) beats one unlit at 8 m (key 64). An empty All returns null, and ties keep
                // the earlier entry.
                var d = b.transform.position - p;
                d.y = 0f;
                // горящая как будто ближе вдвое
                var key = d.sqrMagnitude * (b.IsLit ? 0.5f : 1f);
                if (key < bestD) { bestD = key; best = b; }
            }
            return best;
        }

        // Дополнительная проверка укрытия, задаётся снаружи; true — точка покрыта.
        public static System.Func<Vector3, bool> ExtraCover;

        /// <summary>Покрывает ли точку дополнительное укрытие или хоть одна горящая жаровня.</summary>
        public static bool AnyCovers(Vector3 p)
        {
            // The external check is consulted before any brazier.
            if (ExtraCover != null && ExtraCover(p)) return true;
            foreach (var b in All)
                if (b.Covers(p)) return true;
            return false;
        }

        private void Update()
        {
            var gm = Core.GameManager.Instance;
            if (gm == null || !gm.IsPlaying || gm.Player == null) return;

            float dt = Time.deltaTime;
            var toPlayer = gm.Player.position - transform.position;
            toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            // Sampled once so every branch in this frame sees the same darkness state.
            bool dark = MapEvents.IsDark;

            // маркер наведения к холодной жаровне во время тьмы
            UpdateMarker(dark && !IsLit && cooldown <= 0f);

            if (!IsLit)
            {
                // The cooldown ticks even in daylight, so a brazier can be ready when the next
                // darkness starts.
                if (cooldown > 0f) cooldown -= dt;
                bool active = dark && cooldown <= 0f && dist <= igniteRadius;
                // Uses a single clamped accumulator, filling while active and draining otherwise.
                progress = Mathf.Clamp01(progress + (active ? dt / igniteTime : -dt));

                // слабое тление-зов: пульсация углей и лёгкое свечение
                float hint = (dark && cooldown <= 0f)
                    ? 0.75f + 0.25f * Mathf.Sin(Time.time * 3f + transform.position.x) : 0f;
                if (embers != null)
                    embers.localScale = embersScale * (0.4f + progress * 1.2f + hint * 0.25f);
                if (fireLight != null)
                {
                    // Takes the stronger of the charging glow (up to 40% of litIntensity) and the
                    // hint glow, so the light is off only when both are zero.
                    float li = Mathf.Max(litIntensity * 0.4f * progress, hintIntensity * hint);
                    fireLight.enabled = li > 0f;
                    fireLight.intensity = li;
                }
                if (progress >= 1f) Ignite(); // разгорелась — вспыхивает
                return;
            }

            // горит: тьма закончилась — гаснет без перезарядки; иначе выгорает
            if (!dark)
            {
                // Extinguish sets the full cooldown, and zeroing it immediately afterwards lets
                // the brazier be relit at the very start of the next darkness.
                Extinguish();
                cooldown = 0f;
                return;
            }
            burn -= dt;

            // Brightness fades linearly over the last 5 s, so burn 2.5 gives half brightness, with
            // a Perlin flicker between 85% and 100%.
            if (fireLight != null)
                fireLight.intensity = litIntensity * Mathf.Clamp01(burn / 5f) *
                                      (0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 6f, 0f));
            if (zoneRing != null)
            {
                zoneRing.localScale = ringScale * (1f + 0.03f * Mathf.Sin(Time.time * 2.5f));
                zoneRing.Rotate(0f, 12f * dt, 0f, Space.World);
            }

            // восстановление света в зоне
            if (dist <= zoneRadius && gm.PlayerLight != null && regenPerSecond > 0f)
                gm.PlayerLight.Restore(regenPerSecond * dt, false);

            // After burning out, the brazier waits relightCooldown seconds before charging can
            // resume.
            if (burn <= 0f) Extinguish();
        }

        private void UpdateMarker(bool show)
        {
            if (marker == null) return;
            // Activation is toggled only on a change of state. The bob uses abs(sin) so the marker
            // only rises above its rest position.
            if (marker.gameObject.activeSelf != show) marker.gameObject.SetActive(show);
            if (!show) return;
            marker.localPosition = markerPos + Vector3.up * (Mathf.Abs(Mathf.Sin(Time.time * 3.2f)) * markerBob);
            marker.Rotate(0f, 90f * Time.deltaTime, 0f, Space.World);
        }

        private void Ignite()
        {
            burn = burnDuration;
            // Resetting progress makes the next unlit phase start from empty. The event fires
            // after SetLit, so handlers already see IsLit as true.
            progress = 0f;
            SetLit(true);
            OnAnyLit?.Invoke(this);
        }

        private void Extinguish()
        {
            cooldown = relightCooldown;
            SetLit(false);
        }

        private void SetLit(bool lit)
        {
            IsLit = lit;
            if (fire != null)
            {
                if (lit) fire.Play(true);
                else fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (fireLight != null)
            {
                fireLight.enabled = lit;
                fireLight.intensity = lit ? litIntensity : 0f;
            }
            if (zoneRing != null) zoneRing.gameObject.SetActive(lit);
            if (halo != null) halo.SetActive(lit);
            // The unlit value is overwritten by Update's charging animation on the next unlit
            // frame.
            if (embers != null) embers.localScale = embersScale * (lit ? 1.6f : 0.4f);
        }
    }
}
