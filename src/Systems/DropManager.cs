/*
 * Turns each enemy death, received through EnemyHealth.OnAnyEnemyDied while enabled, into pooled
 * pickups. Tier 0 or lower yields a ring of light sparks and nothing else. Other deaths restore
 * player light, drop an XP crystal, and, outside darkness, roll for an elite spark or a regular
 * spark. Start folds the difficulty multiplier into lightDropMultiplier. SpawnXp caps the crystals
 * on the ground by merging new XP into the nearest one.
 */
using System.Collections.Generic;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.Player;
using UnityEngine;

namespace Firewall.Systems
{
    public class DropManager : MonoBehaviour
    {
        /// <summary>
        /// Start multiplies this value by DifficultyManager.LightDrop, so a value set before Start
        /// is scaled by it and one set after Start is not.
        /// </summary>
        [Tooltip("Множитель шанса выпадения искр (сложность)"), SerializeField, Min(0)]
        private float lightDropMultiplier = 1f;
        [SerializeField] private LightBalance balance;
        [SerializeField] private Pickup sparkPrefab;
        [SerializeField] private Pickup eliteSparkPrefab;
        [SerializeField] private Pickup xpPrefab;
        [Header("Защита от тупика")]
        [SerializeField, Range(0f, 1f)] private float pityThreshold = 0.25f;
        [SerializeField, Min(1f)] private float pityMultiplier = 2f;
        [Header("XP")]
        [Tooltip("Больше кристаллов на земле — новые сливаются в существующие"), SerializeField, Min(10)]
        private int maxXpOnGround = 150;
        [Tooltip("Искр света из сундука"), SerializeField, Min(0)] private int chestSparks = 3;
        [Tooltip("Множитель опыта в кристалле относительно награды моба (Ghost 1 XP × 2 = 2)"), SerializeField, Min(0.1f)]
        private float xpMultiplier = 2f;
        [SerializeField, Min(0f)] private float scatter = 0.5f;

        /// <summary>
        /// Holds spawned XP crystals. Collected or repurposed entries are pruned lazily on the next
        /// SpawnXp.
        /// </summary>
        private readonly List<Pickup> activeXp = new(256);

        /// <summary>Множитель шанса искр (берётся сложностью).</summary>
        public float LightDropMultiplier { get => lightDropMultiplier; set => lightDropMultiplier = value; }

        private void OnEnable() => EnemyHealth.OnAnyEnemyDied += HandleEnemyDied;

        private void Start()
        {
            lightDropMultiplier *= DifficultyManager.LightDrop;
        }
        private void OnDisable() => EnemyHealth.OnAnyEnemyDied -= HandleEnemyDied;

        private void HandleEnemyDied(EnemyController enemy, Vector3 position)
        {
            var gm = GameManager.Instance;
            if (gm == null || enemy == null || enemy.Data == null) return;
            var data = enemy.Data;
            var light = gm.PlayerLight;

            if (data.tier <= 0) // сундук: вместо опыта — кольцо искр света
            {
                if (sparkPrefab != null && balance != null)
                    for (int i = 0; i < chestSparks; i++)
                    {
                        // Sparks are spaced evenly on a 1.2 m ring, so 3 sparks land at 0°, 120°
                        // and 240°, and Spawn then adds scatter. With chestSparks at 0 the loop
                        // never runs.
                        float a = i * Mathf.PI * 2f / chestSparks;
                        Spawn(sparkPrefab, PickupType.Spark, balance.spark,
                              position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.2f);
                    }
                return;
            }

            // убийства питают Ember светом
            if (light != null && light.Stats != null && light.Stats.LightPerKill > 0f)
                light.Restore(light.Stats.LightPerKill, false);

            // прогрессия — кристалл опыта
            SpawnXp(Mathf.Max(1, Mathf.RoundToInt(enemy.XpReward * xpMultiplier)), position);

            // Without a balance asset XP still drops but sparks do not.
            if (balance == null) return;
            // во время тьмы искры не выпадают
            if (MapEvents.IsDark) return;

            if (eliteSparkPrefab != null)
            {
                // Elites always drop an elite spark, while other enemies roll for one. The return
                // prevents a regular spark on the same death.
                if (enemy.IsElite || (data.eliteSparkDropChance > 0 && Random.value < data.eliteSparkDropChance))
                {
                    Spawn(eliteSparkPrefab, PickupType.EliteSpark, balance.eliteSpark, position);
                    return;
                }
            }

            var chance = data.sparkDropChance * lightDropMultiplier;
            if (light != null && light.Normalized < pityThreshold) chance *= pityMultiplier;
            if (sparkPrefab != null && Random.value < chance)
                Spawn(sparkPrefab, PickupType.Spark, balance.spark, position);
        }

        /// <summary>Кристалл опыта с объединением: больше maxXpOnGround на земле не плодим — новый опыт добавляется в ближайший.</summary>
        private void SpawnXp(int amount, Vector3 position)
        {
            if (xpPrefab == null || amount <= 0) return;
            // убираем из учёта собранные и уже не лежащие кристаллы
            for (int i = activeXp.Count - 1; i >= 0; i--)
                if (activeXp[i] == null || !activeXp[i].IsCollectable || activeXp[i].Type != PickupType.XP)
                    activeXp.RemoveAt(i);
            // At the cap, XP goes to the closest existing crystal instead of spawning a new one.
            if (activeXp.Count >= maxXpOnGround)
            {
                Pickup best = null;
                float bestD = float.MaxValue;
                foreach (var p in activeXp)
                {
                    float d = (p.transform.position - position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = p; }
                }
                if (best != null) { best.AddValue(amount); return; }
            }
            activeXp.Add(Spawn(xpPrefab, PickupType.XP, amount, position));
        }

        public Pickup Spawn(Pickup prefab, PickupType type, float value, Vector3 position)
        {
            // Returns null without a pool. A null added to activeXp is removed at the next
            // pruning.
            if (ObjectPool.Instance == null) return null;
            var offset = Random.insideUnitCircle * scatter;
            // Drops are placed at ground height regardless of where the enemy died.
            var spawnPos = new Vector3(position.x + offset.x, 0f, position.z + offset.y);
            var p = ObjectPool.Instance.Get(prefab, spawnPos, Quaternion.identity);
            p.Init(type, value);
            return p;
        }
    }
}
