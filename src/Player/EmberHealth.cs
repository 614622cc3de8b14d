/*
 * Turns incoming hits into spent light on EmberLight. TakeDamage drops hits while already
 * depleted, during invulnerability or while a GameManager exists and is not playing, then lets
 * OnBeforeDamage handlers absorb the hit. Otherwise it scales the amount by EmberStats, caps it at
 * the current light, records a damage death when the hit drains the rest, and starts a short
 * invulnerability window.
 */
using System;
using UnityEngine;
using Firewall.Core;
using Firewall.Combat;

namespace Firewall.Player
{
    /// <summary>
    /// Здоровье Ember через луминисценцию. Урон отнимает свет.
    /// </summary>
    public class EmberHealth : MonoBehaviour, IDamageable
    {
        [SerializeField] private EmberLight emberLight;
        [SerializeField] private EmberStats stats;

        [Tooltip("Секунд неуязвимости после получения урона")]
        [SerializeField, Min(0f)] private float invulnerabilityTime = 0.5f;

        /// <summary>
        /// Time.time until which hits are ignored; both absorbed and applied hits move it forward.
        /// </summary>
        private float invulnerableUntil;

        public event Action<float> OnDamaged;

        public bool IsAlive => emberLight != null && !emberLight.IsDepleted;
        public bool IsInvulnerable => Time.time < invulnerableUntil;
        public EmberLight Light => emberLight;

        private void Awake()
        {
            if (emberLight == null) emberLight = GetComponent<EmberLight>();
            if (stats == null) stats = GetComponent<EmberStats>();
        }

        /// <summary>Обработчик, вернувший true, поглощает удар целиком.</summary>
        public event Func<float, bool> OnBeforeDamage;

        public void TakeDamage(float amount, GameObject source)
        {
            // Without an EmberLight IsAlive is false, so every hit is ignored.
            if (amount <= 0f || !IsAlive || IsInvulnerable) return;
            GameManager gm = GameManager.Instance;
            if (gm != null && !gm.IsPlaying) return;

            if (OnBeforeDamage != null)
                foreach (Func<float, bool> guard in OnBeforeDamage.GetInvocationList())
                    if (guard(amount))          // поглощено целиком
                    {
                        // An absorbed hit still starts invulnerability, so a burst of hits cannot
                        // drain the guard handlers in one moment.
                        invulnerableUntil = Time.time + invulnerabilityTime;
                        return;
                    }

            float damageTaken = stats != null ? stats.DamageTakenMultiplier : 1f;
            // Урон не убивает напрямую: мгновенная смерть — только через истощение света
            float incoming = Mathf.Min(amount * damageTaken, emberLight.Current);
            invulnerableUntil = Time.time + invulnerabilityTime;

            // The cause is recorded before Spend, so Deplete finds it set and does not replace it
            // with Faded.
            if (gm != null && incoming >= emberLight.Current)
                gm.Stats.DeathCause = DeathCause.Damage;
            emberLight.Spend(incoming);

            OnDamaged?.Invoke(incoming);
        }

        /// <summary>Временная неуязвимость.</summary>
        public void GrantInvulnerability(float seconds)
        {
            // Max keeps a longer window already running from being shortened.
            invulnerableUntil = Mathf.Max(invulnerableUntil, Time.time + seconds);
        }
    }
}
