/*
 * Fires automatic projectile volleys at enemies chosen by TargetSelector while the game is
 * playing. Each frame Update counts down a cooldown, pauses during a dash, and pays AttackCost
 * from EmberLight before every volley; when the spend fails it reports once and retries after a
 * short delay. Fire sizes the volley from stats and two per-volley rolls, spreads the projectiles
 * over the nearest targets, fans extra rounds sideways, and takes each projectile from ObjectPool
 * before launching it. Events let other components react to shots, failed shots, passive procs and
 * crits.
 */
using System;
using System.Collections.Generic;
using Firewall.Combat;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.Systems;
using UnityEngine;

namespace Firewall.Player
{
    /// <summary>
    /// Боевая система Эмбера: автоатака по ближайшим целям. Каждый выстрел
    /// тратит свет (<see cref="AttackCost"/>); пока света нет, атаки молчат.
    /// </summary>
    public class EmberCombat : MonoBehaviour
    {
        [Header("Ссылки")]
        [SerializeField] EmberStats stats;
        [SerializeField] EmberLight emberLight;
        [SerializeField] TargetSelector targetSelector;
        [SerializeField] EmberController controller;
        [SerializeField] EmberAbilities abilities;

        [Header("Выстрел")]
        [SerializeField] Projectile projectilePrefab;
        /// <summary>
        /// Vertical offset of the muzzle above this object's position; fireForwardOffset then
        /// pushes each spawn point along its own projectile direction.
        /// </summary>
        [SerializeField] float fireHeight = 0.6f; // пламя на ладони, не в полу
        [SerializeField] float fireForwardOffset = 0.45f;
        /// <summary>
        /// Degrees added per fan step when there are more projectiles than targets.
        /// </summary>
        [SerializeField] float multiShotSpread = 10f;
        [SerializeField] float faceTargetTime = 0.25f;
        /// <summary>
        /// Cooldown set after a failed light spend, so spending is retried on a fixed delay rather
        /// than every frame.
        /// </summary>
        [SerializeField] float noLightRetryDelay = 0.3f;
        [Tooltip("Доля света, ниже которой работает Last Reserve")]
        [SerializeField, Range(0f, 1f)] float lastReserveThreshold = 0.2f;

        /// <summary>
        /// Seconds until the next attempt. It may go negative, and it starts at 0, so the first
        /// attack happens on the first eligible frame.
        /// </summary>
        float cooldown;
        /// <summary>
        /// Latch that limits OnAttackFailedNoLight to one call per run of failures; the next
        /// successful spend clears it.
        /// </summary>
        bool noLightReported;

        /// <summary>
        /// Reused buffer for target lists, so no new list is allocated per volley.
        /// </summary>
        readonly List<EnemyController> targets = new List<EnemyController>(8);

        /// <summary>Событие: выполнен выстрел в направлении.</summary>
        public event Action<Vector3> OnAttack;

        /// <summary>Событие: выстрел не сработал — пламя потушено.</summary>
        public event Action OnAttackFailedNoLight;

        /// <summary>Событие: сработала триггерная пассивка (4 — тройная искра, 3 — пронзающий луч).</summary>
        public event Action<int> OnPassiveProc;

        /// <summary>Событие: выстрел прошёл с критом (звук/вспышка без привязки к пассивке).</summary>
        public event Action OnCrit;

        /// <summary>Сколько света уходит на один обычный выстрел.</summary>
        public float AttackCost => emberLight != null && emberLight.Balance != null ? emberLight.Balance.normalAttack : 1f;

        /// <summary>Текущий урон одного снаряда с учётом Last Reserve на малом свете.</summary>
        public float CurrentDamage
        {
            get
            {
                // Example: FireBoltDamage 10 plus FlatHitDamage 2 gives 12. Below 20% light with
                // LastReserveDamage 0.5, this becomes 18.
                float d = stats.FireBoltDamage + stats.FlatHitDamage;
                if (emberLight != null && emberLight.Normalized < lastReserveThreshold) d *= 1f + stats.LastReserveDamage;
                return d;
            }
        }

        void Awake()
        {
            // References left empty in the inspector fall back to components on the same
            // GameObject.
            if (stats == null) stats = GetComponent<EmberStats>();
            if (emberLight == null) emberLight = GetComponent<EmberLight>();
            if (targetSelector == null) targetSelector = GetComponent<TargetSelector>();
            if (controller == null) controller = GetComponent<EmberController>();
            if (abilities == null) abilities = GetComponent<EmberAbilities>();
        }

        void Update()
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || !gm.IsPlaying) return;

            // Во время рывка огонь замолкает — способность перехватывает контроль.
            if (controller != null && controller.IsDashing) return;

            cooldown -= Time.deltaTime;
            if (cooldown > 0f) return;

            EnemyController target = targetSelector.CurrentTarget;
            // With no target the cooldown stays at or below zero, so an attack is attempted again
            // on the next frame.
            if (target == null) return;

            // На пустом свете атака не выполняется совсем — пламя молчит.
            if (emberLight == null || !emberLight.TrySpend(AttackCost))
            {
                if (!noLightReported)
                {
                    noLightReported = true;
                    OnAttackFailedNoLight?.Invoke();
                }
                cooldown = noLightRetryDelay;
                return;
            }

            // Light was paid, so a later failure can be reported again. The shot interval only
            // starts after a real shot.
            noLightReported = false;
            Fire(target);
            cooldown = stats.AttackInterval;
        }

        void Fire(EnemyController primary)
        {
            int count = stats.ProjectileCount;

            // Оба шанса — на выстрел, а не на снаряд.
            bool triple = abilities != null && UnityEngine.Random.value < abilities.TripleSparkChance;
            if (triple) count *= 3; // тройная искра — 3× снарядов

            // The pierce roll is independent of the triple roll. For example, 2 projectiles that
            // roll triple become 6.
            bool pierce = abilities != null && UnityEngine.Random.value < abilities.PiercingRayChance;

            targetSelector.GetNearest(count, targets);
            // If no nearby targets are found, the primary target is used, so the loop below always
            // has at least one target.
            if (targets.Count == 0) targets.Add(primary);

            Vector3 origin = transform.position + Vector3.up * fireHeight;
            // Facing and OnAttack use the direction to the primary target, even when individual
            // projectiles aim at other targets.
            Vector3 baseDir = Flat(primary.Position - transform.position);

            if (controller != null) controller.FaceTowards(baseDir, faceTargetTime);
            OnAttack?.Invoke(baseDir);

            if (triple) OnPassiveProc?.Invoke(4);
            if (pierce) OnPassiveProc?.Invoke(3);

            float singleDamage = CurrentDamage;
            int pierceCount = stats.Pierce;

            for (int i = 0; i < count; i++)
            {
                EnemyController target = targets[i % targets.Count];
                Vector3 dir = Flat(target.Position - transform.position);
                // Example with 5 projectiles and 2 targets: i 0 and 1 fly straight (round 0), i 2
                // and 3 turn by +10°, and i 4 turns by −10°. Odd rounds turn right and even rounds
                // left, and integer division makes the angle grow every two rounds, so round 3
                // turns by +20°.
                int round = i / targets.Count;
                if (round > 0)
                {
                    float side = round % 2 == 1 ? 1f : -1f;
                    dir = Quaternion.Euler(0f, side * multiShotSpread * ((round + 1) / 2), 0f) * dir;
                }

                Vector3 spawn = origin + dir * fireForwardOffset;
                Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
                Projectile p = ObjectPool.Instance.Get(projectilePrefab, spawn, rot, null);

                // At most one projectile per volley, index 0, pierces and gets
                // PiercingRayDamageMultiplier.
                bool piercing = pierce && i == 0; // «луч» — основной выстрел цепочки
                float damage = piercing ? singleDamage * abilities.PiercingRayDamageMultiplier : singleDamage;
                // Крит бросается на каждый снаряд отдельно.
                if (abilities != null)
                {
                    float crit = abilities.RollCrit();
                    // A roll above 1 multiplies the damage and raises OnCrit for that projectile,
                    // so one volley can raise OnCrit several times.
                    if (crit > 1f) { damage *= crit; OnCrit?.Invoke(); }
                }
                p.Launch(dir, damage, pierceCount, gameObject, target.transform, piercing);
            }
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Height is dropped before normalizing. A vector shorter than 0.01 falls back to world
            // forward, so LookRotation always gets a usable direction.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }
    }
}
