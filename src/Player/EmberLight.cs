/*
 * Holds the hero's light value and its maximum, spends and restores them, and sorts the current
 * fraction into a LightState. Update adds passive regen and subtracts passive drain while the game
 * is playing. Every change goes through Notify, which raises OnLightChanged and, when the band
 * changes, OnStateChanged. Reaching zero calls Deplete, where OnBeforeDeath handlers can cancel;
 * otherwise the death cause is set and the game enters GameOver.
 */
using System;
using UnityEngine;
using Firewall.Core;

namespace Firewall.Player
{
    /// <summary>
    /// Главный ресурс игры — Луминисценция Ember.
    /// Хранит текущее значение, тратится на атаки и умения,
    /// восстанавливается пассивно и извне.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class EmberLight : MonoBehaviour
    {
        [SerializeField] private EmberStats stats;
        [SerializeField] private LightBalance balance;

        [Header("Пороги состояний (доля от Max)")]
        [SerializeField, Range(0f, 1f)] private float radiantThreshold = 0.75f;
        [SerializeField, Range(0f, 1f)] private float stableThreshold = 0.50f;
        [SerializeField, Range(0f, 1f)] private float fadingThreshold = 0.25f;
        [SerializeField, Range(0f, 1f)] private float criticalThreshold = 0.10f;

        [Header("Атаки")]
        [Tooltip("Атака невозможна, если после неё останется меньше этого запаса света. " +
                 "Стрельба никогда не убивает — добивают только враги.")]
        [SerializeField, Min(0.01f)] private float attackReserve = 1f;

        public float Current { get; private set; }
        public float Max { get; private set; }
        public float Normalized => Max > 0f ? Current / Max : 0f;
        public LightState State { get; private set; }
        public LightBalance Balance => balance;

        public EmberStats Stats => stats;

        public event Action<float, float> OnLightChanged;
        public event Action<LightState, LightState> OnStateChanged;
        public event Action<float> OnRestored;
        public event Action OnLightDepleted;

        /// <summary>Обработчик, вернувший true, отменяет смерть.</summary>
        public event Func<bool> OnBeforeDeath;

        private void Awake()
        {
            if (stats == null) stats = GetComponent<EmberStats>();
            // Without EmberStats a default maximum of 100 is used.
            Max = stats != null ? stats.MaxLuminance : 100f;
            Current = Max;
            State = Evaluate();
        }

        private void OnEnable()
        {
            if (stats != null) stats.OnStatsChanged += HandleStatsChanged;
        }

        private void OnDisable()
        {
            if (stats != null) stats.OnStatsChanged -= HandleStatsChanged;
        }

        private void Start()
        {
            Notify(); // первичная синхронизация UI
        }

        private void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || !gm.IsPlaying || IsDepleted) return;

            float dt = Time.deltaTime;

            // Пассивное восстановление
            float regen = stats != null ? stats.LightRegenPerSecond : 0f;
            // Regen passes false so passive gain raises no OnRestored flash.
            if (regen > 0f) Restore(regen * dt, false);

            // Пассивный расход
            float drain = balance != null ? balance.passiveDrainPerSecond : 0f;
            if (drain > 0f) Spend(drain * dt);
        }

        /// <summary>Попытка потратить свет. Возвращает false, если света не хватает.</summary>
        public bool TrySpend(float baseCost)
        {
            if (IsDepleted) return false;
            float cost = GetCost(baseCost);
            // Example: 12 light and a cost of 11.5 would leave 0.5, below a reserve of 1, so the
            // attack is refused and nothing is spent.
            if (Current - cost < attackReserve) return false;
            Spend(cost);
            return true;
        }

        public float GetCost(float baseCost)
        {
            return baseCost * (stats != null ? stats.LightCostMultiplier : 1f);
        }

        public void Spend(float amount)
        {
            if (amount <= 0f || IsDepleted) return;
            // Clamped at zero; Notify runs before Deplete so listeners see the empty value and the
            // Dead state first.
            Current = Mathf.Max(0f, Current - amount);
            Notify();
            if (Current <= 0f) Deplete();
        }

        public void Restore(float amount, bool withFlash = true)
        {
            // A depleted light cannot be restored here; only Revive lifts it from zero.
            if (amount <= 0f || IsDepleted) return;
            float real = Mathf.Min(amount, Max - Current);
            // At full light nothing changes and no event fires.
            if (real <= 0f) return;
            Current += real;
            Notify();
            // Reports the amount actually gained, not the amount requested.
            if (withFlash) OnRestored?.Invoke(real);
        }

        /// <summary>Изменить максимальный запас. При fillDelta прирост добавляется к текущему значению.</summary>
        public void SetMax(float newMax, bool fillDelta)
        {
            // The maximum never drops below 1, so Normalized never divides by zero.
            newMax = Mathf.Max(1f, newMax);
            float delta = newMax - Max;
            Max = newMax;
            // Only a rise is added. Example: Max 100, Current 60, new max 120 gives Current 80; a
            // new max of 50 clamps Current to 50.
            if (fillDelta && delta > 0f) Current += delta;
            Current = Mathf.Min(Current, Max);
            Notify();
        }

        private void HandleStatsChanged()
        {
            // The approximate check skips redundant updates when the stats change something other
            // than the maximum.
            if (!Mathf.Approximately(stats.MaxLuminance, Max))
                SetMax(stats.MaxLuminance, true);
        }

        private void Deplete()
        {
            if (OnBeforeDeath != null)
                foreach (Func<bool> guard in OnBeforeDeath.GetInvocationList())
                    if (guard())          // смерть отменена
                    {
                        // The cause that a lethal hit set no longer holds for a later death.
                        if (GameManager.Instance != null) GameManager.Instance.Stats.DeathCause = DeathCause.None;
                        return;
                    }
            OnLightDepleted?.Invoke();
            GameManager gm = GameManager.Instance;
            if (gm == null) return;
            // A death cause already recorded by a damage hit is kept; otherwise the death counts
            // as fading.
            if (gm.Stats.DeathCause == DeathCause.None)
                gm.Stats.DeathCause = DeathCause.Faded;
            Debug.Log("[EmberLight] Ember угас.");
            gm.SetState(GameState.GameOver);
        }

        /// <summary>Вернуть свет (не меньше 1 и не больше максимума).</summary>
        public void Revive(float amount)
        {
            // The lower bound of 1 keeps the light from staying depleted after a revive.
            Current = Mathf.Clamp(amount, 1f, Max);
            Notify();
        }

        private void Notify()
        {
            OnLightChanged?.Invoke(Current, Max);

            LightState newState = Evaluate();
            // OnStateChanged fires only when the band changes, while OnLightChanged fires on every
            // update.
            if (newState != State)
            {
                LightState prev = State;
                State = newState;
                OnStateChanged?.Invoke(prev, newState);
            }
        }

        private LightState Evaluate()
        {
            if (Current <= 0f) return LightState.Dead;
            float n = Normalized;
            if (n >= radiantThreshold) return LightState.Radiant;
            if (n >= stableThreshold) return LightState.Stable;
            if (n >= fadingThreshold) return LightState.Fading;
            // Example with Max 100: 30 light is 0.3, giving Fading; 5 light is 0.05, giving
            // LastSpark.
            if (n >= criticalThreshold) return LightState.Critical;
            return LightState.LastSpark;
        }

        public bool IsDepleted => Current <= 0f;
    }
}
