/*
 * Stores the Ember's stats in an array indexed by StatType. Each stat has a serialized base plus
 * flat and percent modifiers, and its effective value is computed on every read. Every accessor
 * first runs EnsureStats, which rebuilds the array from Defaults whenever its length or order
 * stops matching the enum; matching base values are kept and all modifiers are cleared. AddFlat,
 * AddPercent and ResetModifiers each raise OnStatsChanged, and some typed properties clamp or
 * round the raw value.
 */
using System;
using UnityEngine;

namespace Firewall.Player
{
    /// <summary>
    /// Контейнер характеристик Ember. Сами значения никто не умножает здесь —
    /// формула effective = (base + flat) * (1 + percent) считается при обращении.
    /// </summary>
    public class EmberStats : MonoBehaviour
    {
        [Serializable]
        public class Stat
        {
            public StatType type;
            public float baseValue;

            /// <summary>
            /// Modifiers are not serialized, so they start at 0 on every load and are never saved
            /// into the asset.
            /// </summary>
            [NonSerialized] public float flat;
            [NonSerialized] public float percent;

            public Stat(StatType type, float baseValue)
            {
                this.type = type;
                this.baseValue = baseValue;
            }

            /// <summary>
            /// Percents add up rather than compound. For example, base 10, flat 2 and two +0.25
            /// percents give 12 × 1.5 = 18.
            /// </summary>
            public float Value => (baseValue + flat) * (1f + percent);
        }

        [SerializeField, Min(0.05f), Tooltip("Секунд между атаками при AttackSpeed = 1")]
        private float baseAttackInterval = 1f;
        [SerializeField, Min(1)] private int maxProjectiles = 6;

        [SerializeField] private Stat[] stats = Defaults();

        public event Action OnStatsChanged;

        public float MaxLuminance => Get(StatType.MaxLuminance);
        public float MoveSpeed => Get(StatType.MoveSpeed);
        public float FireBoltDamage => Get(StatType.FireBoltDamage);
        /// <summary>
        /// The attack speed is floored at 0.2, so the interval is at most five times the base. For
        /// example, base 1 and speed 1.25 give 0.8 s.
        /// </summary>
        public float AttackInterval => baseAttackInterval / Mathf.Max(0.2f, Get(StatType.AttackSpeed));
        public float TargetRadius => Get(StatType.TargetRadius);
        /// <summary>
        /// The raw value is rounded and held between 1 and maxProjectiles, so a value of 6.6 with
        /// the default cap gives 6.
        /// </summary>
        public int ProjectileCount => Mathf.Clamp(Mathf.RoundToInt(Get(StatType.ProjectileCount)), 1, maxProjectiles);
        public int MaxProjectiles => maxProjectiles;
        public int Pierce => Mathf.Max(0, Mathf.RoundToInt(Get(StatType.Pierce)));
        public float FlatHitDamage => Get(StatType.FlatHitDamage);
        /// <summary>
        /// This and DamageTakenMultiplier cannot drop below 0.4, however many negative modifiers
        /// stack.
        /// </summary>
        public float LightCostMultiplier => Mathf.Max(0.4f, Get(StatType.LightCostMultiplier));
        public float LightRegenPerSecond => Get(StatType.LightRegenPerSecond);
        public float LightPerKill => Get(StatType.LightPerKill);
        public float SparkRestoreMultiplier => Get(StatType.SparkRestoreMultiplier);
        public float PickupRadius => Get(StatType.PickupRadius);
        public float DamageTakenMultiplier => Mathf.Max(0.4f, Get(StatType.DamageTakenMultiplier));
        public float LastReserveDamage => Get(StatType.LastReserveDamage);
        public float XpMultiplier => Get(StatType.XpMultiplier);

        private void Awake()
        {
            EnsureStats();
        }

        private void OnValidate()
        {
            EnsureStats();
        }

        public float Get(StatType type)
        {
            EnsureStats();
            return stats[(int)type].Value;
        }

        public float GetBase(StatType type)
        {
            EnsureStats();
            return stats[(int)type].baseValue;
        }

        public void AddFlat(StatType type, float value)
        {
            EnsureStats();
            stats[(int)type].flat += value;
            OnStatsChanged?.Invoke();
        }

        public void AddPercent(StatType type, float value)
        {
            EnsureStats();
            stats[(int)type].percent += value;
            OnStatsChanged?.Invoke();
        }

        public void ResetModifiers()
        {
            EnsureStats();

            foreach (var s in stats)
            {
                s.flat = 0f;
                s.percent = 0f;
            }

            OnStatsChanged?.Invoke();
        }

        private void EnsureStats()
        {
            int count = Enum.GetValues(typeof(StatType)).Length;

            // The fast path requires exactly one entry per enum value, with entry i holding type
            // i. That lets Get index the array directly.
            if (stats != null && stats.Length == count)
            {
                bool sequential = true;

                for (int i = 0; i < count; i++)
                {
                    if ((int)stats[i].type != i)
                    {
                        sequential = false;
                        break;
                    }
                }

                if (sequential) return;
            }

            // A rebuild keeps each surviving entry's base value and skips null entries and types
            // beyond the range. If two entries share a type, the later one wins, and all flat and
            // percent modifiers are dropped.
            var fresh = Defaults();

            if (stats != null)
            {
                foreach (var s in stats)
                {
                    if (s != null && (int)s.type < fresh.Length)
                        fresh[(int)s.type].baseValue = s.baseValue;
                }
            }

            stats = fresh;
        }

        /// <summary>
        /// Defaults must list one entry per StatType in enum order, because EnsureStats indexes the
        /// fresh array by enum value.
        /// </summary>
        private static Stat[] Defaults()
        {
            return new[]
            {
                new Stat(StatType.MaxLuminance, 100f),
                new Stat(StatType.MoveSpeed, 5f),
                new Stat(StatType.FireBoltDamage, 10f),
                new Stat(StatType.AttackSpeed, 1f),
                new Stat(StatType.TargetRadius, 9f),
                new Stat(StatType.ProjectileCount, 1f),
                new Stat(StatType.Pierce, 0f),
                new Stat(StatType.FlatHitDamage, 0f),
                new Stat(StatType.LightCostMultiplier, 1f),
                new Stat(StatType.LightRegenPerSecond, 0f),
                new Stat(StatType.LightPerKill, 0f),
                new Stat(StatType.SparkRestoreMultiplier, 1f),
                new Stat(StatType.PickupRadius, 3f),
                new Stat(StatType.DamageTakenMultiplier, 1f),
                new Stat(StatType.LastReserveDamage, 0f),
                new Stat(StatType.XpMultiplier, 1f)
            };
        }
    }
}
