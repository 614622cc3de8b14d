/*
 * Tracks a component's health between zero and a serialized maximum, filling it on Awake. Damage
 * and healing are clamped so each reported amount is what actually changed, and each change raises
 * its own event followed by OnHealthChanged with current and maximum values. Subclasses can veto
 * damage through CanTakeDamage, react after it through OnAfterDamaged, and extend Die, which
 * raises OnDeath once health reaches zero.
 */
using System;
using UnityEngine;

namespace Firewall.Combat
{
    public class Damageable : MonoBehaviour, IDamageable
    {
        [SerializeField, Min(1)] protected float maxHealth = 100f;

        public event Action<float> OnDamaged;
        public event Action<float> OnHealed;
        public event Action OnDeath;
        public event Action<float, float> OnHealthChanged;

        public float MaxHealth => maxHealth;
        public float CurrentHealth { get; protected set; }
        public float Normalized => maxHealth <= 0f ? 0f : CurrentHealth / maxHealth;
        public bool IsAlive => CurrentHealth > 0f;

        protected virtual void Awake()
        {
            CurrentHealth = maxHealth;
        }

        public virtual void TakeDamage(float amount, GameObject source)
        {
            // Dead objects and non-positive amounts are ignored, so this path calls Die at most
            // once per life until ResetHealth or SetMaxHealth with healToFull refills health.
            if (!IsAlive || amount <= 0f) return;
            if (!CanTakeDamage(amount, source)) return;

            // The applied amount is capped at the remaining health: 30 damage against 10 health
            // applies and reports 10.
            float applied = Mathf.Min(amount, CurrentHealth);
            CurrentHealth -= applied;

            OnDamaged?.Invoke(applied);
            RaiseHealthChanged();
            // This hook runs before the death check, so on a killing blow it still runs and sees
            // health at zero.
            OnAfterDamaged(applied, source);

            if (CurrentHealth <= 0f)
            {
                CurrentHealth = 0f;
                Die();
            }
        }

        public void Heal(float amount)
        {
            if (!IsAlive || amount <= 0f) return;
            // Healing is capped at the missing health: at 95 of 100, a heal of 20 applies 5, and
            // at full health nothing is applied or raised.
            float applied = Mathf.Min(amount, maxHealth - CurrentHealth);
            if (applied <= 0f) return;

            CurrentHealth += applied;
            OnHealed?.Invoke(applied);
            RaiseHealthChanged();
        }

        public virtual void ResetHealth()
        {
            CurrentHealth = maxHealth;
            RaiseHealthChanged();
        }

        public void SetMaxHealth(float value, bool healToFull)
        {
            // The maximum never drops below 1, and without healToFull current health is only
            // lowered to fit the new maximum, never raised.
            maxHealth = Mathf.Max(1f, value);
            CurrentHealth = healToFull ? maxHealth : Mathf.Min(CurrentHealth, maxHealth);
            RaiseHealthChanged();
        }

        protected virtual bool CanTakeDamage(float amount, GameObject source) => true;

        protected virtual void OnAfterDamaged(float dealt, GameObject source) { }

        protected virtual void Die()
        {
            OnDeath?.Invoke();
        }

        protected void RaiseHealthChanged() => OnHealthChanged?.Invoke(CurrentHealth, maxHealth);
    }
}
