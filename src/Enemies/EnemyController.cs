/*
 * Drives a chasing enemy. Each physics step it heads for a path goal toward the player, may steer
 * around obstacles, avoids stepping off a ledge, applies falling velocity and deals contact damage
 * on a cooldown, while Update plays a short forward lunge of the visual after each hit. Pool
 * callbacks reset per-life state and add the enemy to EnemyRegistry. Init must run after
 * OnSpawned, because OnSpawned resets the elite flag, scale, speed, damage and health to base
 * values. Steer and RecomputeAvoidance share the avoidance direction, side and timers across
 * steps, and OnCollisionStay feeds them the last wall contact for when the cast misses.
 */
using System;
using Firewall.Combat;
using Firewall.Core;
using Firewall.Player;
using Firewall.Systems;
using UnityEngine;

namespace Firewall.Enemies
{
    /// <summary>
    /// CHASER: бежит к игроку и наносит урон, касаясь. Визуал вращается
    /// к цели (назначь дочерний Transform). HP — через EnemyHealth.
    /// </summary>
    [RequireComponent(typeof(Rigidbody), typeof(EnemyHealth))]
    public class EnemyController : MonoBehaviour, IPoolable
    {
        [SerializeField] private EnemyData data;
        [Tooltip("Дочерний визуал (вращается к игроку)")]
        [SerializeField] private Transform visual;
        /// <summary>
        /// When set, OnSpawned makes the body kinematic and FixedUpdate returns at once, so some
        /// other code has to move this enemy.
        /// </summary>
        [SerializeField] private bool externalControl;

        [Header("Обход препятствий")]
        [Tooltip("Слои препятствий (Environment). 0 — обход выключен")]
        [SerializeField] private LayerMask obstacleMask;
        /// <summary>
        /// Unscaled radius; BodyRadius multiplies it by localScale.x before it feeds the contact
        /// distance, the avoidance cast radius and the ledge probe.
        /// </summary>
        [SerializeField, Min(0.05f)] private float bodyRadius = 0.45f;
        [Header("Атака (визуальный выпад)")]
        [SerializeField, Min(0f)] private float lungeDistance = 0.25f;
        [SerializeField, Min(0.01f)] private float lungeDuration = 0.22f;
        [Tooltip("Дальность «взгляда» вперёд, м (+ скорость × 0.2)")]
        [SerializeField, Min(0.1f)] private float avoidLookAhead = 1.4f;
        [Tooltip("Высота луча над землёй, м")]
        [SerializeField, Min(0f)] private float avoidCastHeight = 0.6f;
        [Tooltip("Проверка раз в N физических шагов (разнесено по врагам)")]
        [SerializeField, Min(1)] private int avoidCheckInterval = 3;
        [Tooltip("Сколько секунд держаться выбранной стороны обхода (без «дёрганья»)")]
        [SerializeField, Min(0f)] private float avoidCommitTime = 0.6f;
        [Tooltip("Если при обходе почти не двигаемся столько секунд — пробуем другую сторону")]
        [SerializeField, Min(0.1f)] private float stuckFlipTime = 0.5f;

        /// <summary>
        /// Captured once in Awake, so Init scales from the prefab size and OnSpawned restores it,
        /// and elite scaling does not compound when a pooled enemy is reused.
        /// </summary>
        private Vector3 baseScale = Vector3.one;

        /// <summary>
        /// Raised after a contact hit lands, once the cooldown, lunge and attack animation have
        /// been set.
        /// </summary>
        public event Action<EnemyController> OnAttack;

        private Rigidbody rb;
        private EnemyHealth health;
        private EnemyAnimator anim;
        private Transform player;
        private EmberHealth playerHealth;

        private float moveSpeed;
        private float contactDamage;
        private float damageTimer;
        /// <summary>
        /// Fixed player radius, used in the contact distance, to cap the avoidance look-ahead and
        /// as the minimum height for the ledge check.
        /// </summary>
        private const float PlayerRadius = 0.4f;
        private Vector3 visualBasePos;
        private float lungeTimer;
        private Vector3 avoidDir;
        private int avoidSide;            // -1 / +1 / 0
        private float avoidUntil;
        private float stuckTime;
        private int physicsStep;
        private Vector3 lastCheckPos;
        private Vector3 contactNormal;
        /// <summary>
        /// Starts at -1 so the contact fallback in RecomputeAvoidance, which needs a contact within
        /// the last 0.15 s, cannot fire before any wall has been touched.
        /// </summary>
        private float contactTime = -1f;
        /// <summary>
        /// Carried between physics steps by reference through Elevation.VerticalVelocity; OnSpawned
        /// clears it.
        /// </summary>
        private float fallSpeed;
        [Tooltip("Контактный урон только если разница высот меньше (враг внизу под скалой не бьёт игрока наверху)")]
        [SerializeField, Min(0.1f)] private float contactHeightTolerance = 1.1f;

        public EnemyData Data => data;
        public EnemyHealth Health => health;
        public EnemyAnimator Anim => anim;
        public bool IsAlive => health != null && health.IsAlive;
        public bool IsElite { get; private set; }
        /// <summary>Радиус тела с учётом масштаба.</summary>
        public float BodyRadius => bodyRadius * transform.localScale.x;
        public Vector3 Position => rb != null ? rb.position : transform.position;
        /// <summary>
        /// Example: xpReward 1 on an elite with eliteXpMultiplier 5 gives 5; with no data the
        /// reward is 0.
        /// </summary>
        public int XpReward => data != null ? data.xpReward * (IsElite ? data.eliteXpMultiplier : 1) : 0;
        public float ContactDamage => contactDamage;

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            health = GetComponent<EnemyHealth>();
            anim = GetComponent<EnemyAnimator>();
            baseScale = transform.localScale;
            // Seeds stats from the asset so a scene-placed enemy has values before OnSpawned runs.
            if (data != null) { moveSpeed = data.moveSpeed; contactDamage = data.contactDamage; }
            if (visual != null) visualBasePos = visual.localPosition;
        }

        /// <summary>Применить множители сложности и элитность.</summary>
        public void Init(EnemyData enemyData, float healthMultiplier = 1f, float speedMultiplier = 1f, float damageMultiplier = 1f, bool elite = false)
        {
            if (enemyData != null) data = enemyData;
            IsElite = elite;

            // Example: maxHealth 18, healthMultiplier 1.5, elite multiplier 3 gives 18 × 1.5 × 3 =
            // 81 HP.
            float hp = data.maxHealth * healthMultiplier * (elite ? data.eliteHealthMultiplier : 1f);
            moveSpeed = data.moveSpeed * speedMultiplier;
            contactDamage = data.contactDamage * damageMultiplier * (elite ? data.eliteDamageMultiplier : 1f);
            // Example: an elite with eliteScale 1.3 gets BodyRadius 0.45 × 1.3 = 0.585, which also
            // widens its contact distance.
            transform.localScale = baseScale * (elite ? data.eliteScale : 1f);

            health.Setup(hp);
            health.SetBaseEmission(elite ? data.eliteGlow : Color.black);
            // Animation speed is clamped to 0.8–1.4, so a speedMultiplier of 2 still animates at
            // 1.4.
            if (anim != null) anim.SetSpeedMultiplier(Mathf.Clamp(speedMultiplier, 0.8f, 1.4f));
        }

        public void OnSpawned()
        {
            var gm = GameManager.Instance;
            player = gm != null ? gm.Player : null;
            playerHealth = gm != null ? gm.PlayerHealth : null;
            damageTimer = 0f;
            lungeTimer = 0f;
            avoidDir = Vector3.zero;
            avoidSide = 0;
            avoidUntil = 0f;
            stuckTime = 0f;
            contactTime = -1f;
            fallSpeed = 0f;
            // Each enemy starts at a random phase in [0, interval), so enemies run their avoidance
            // casts on different physics steps instead of all at once.
            physicsStep = UnityEngine.Random.Range(0, avoidCheckInterval); // разнос по фазам
            IsElite = false;
            transform.localScale = baseScale;
            if (visual != null) visual.localPosition = visualBasePos;
            // Restores the body after Freeze made it kinematic at death in a previous life.
            rb.isKinematic = externalControl;
            // Velocity is only written on dynamic bodies.
            if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
            if (data != null)
            {
                moveSpeed = data.moveSpeed;
                contactDamage = data.contactDamage;
                health.Setup(data.maxHealth);
                health.SetBaseEmission(Color.black);
            }
            if (anim != null) anim.ResetState();
            EnemyRegistry.Register(this);
        }

        public void OnDespawned()
        {
            EnemyRegistry.Unregister(this);
        }

        private void Start()
        {
            // враг поставлен в сцену вручную (не из пула) — OnSpawned не вызывался
            if (ObjectPool.Instance == null || !ObjectPool.Instance.IsPooled(gameObject))
                OnSpawned();
        }

        /// <summary>
        /// Unregister returns early for enemies not in the list, so removal here after death or
        /// despawn has no effect.
        /// </summary>
        private void OnDisable() => EnemyRegistry.Unregister(this);

        private void Update()
        {
            // Визуальный выпад при атаке
            if (lungeTimer > 0f && visual != null && IsAlive)
            {
                lungeTimer -= Time.deltaTime;
                float t = Mathf.Clamp01(1f - (lungeTimer / lungeDuration));
                // Example: with a 0.22 s lunge, t rises from 0 to 1 and sin(t·π) peaks at 0.11 s.
                // The offset is divided by the scale so a scaled-up parent does not enlarge the
                // lunge.
                visual.localPosition = visualBasePos + visual.forward * (Mathf.Sin(t * Mathf.PI) * lungeDistance / Mathf.Max(0.01f, transform.localScale.x));
                if (lungeTimer <= 0f) visual.localPosition = visualBasePos;
            }
        }

        private void FixedUpdate()
        {
            if (externalControl || !IsAlive || player == null || data == null) return;

            // Не в игре (меню и т.п.) — стоим
            var gm = GameManager.Instance;
            if (gm == null || !gm.IsPlaying)
            {
                if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
                if (anim != null) anim.SetMoveSpeed(0f);
                return;
            }

            Vector3 toPlayer = player.position - rb.position;
            // Vertical gap is taken before flattening, then distances are measured on the
            // horizontal plane only.
            float dy = Mathf.Abs(toPlayer.y);
            toPlayer.y = 0f;
            float dist = toPlayer.magnitude;

            // Example: 0.45 + 0.4 + 0.15 padding gives 1.0 m at scale 1.
            float contactDist = BodyRadius + PlayerRadius + data.contactPadding;

            // Цель пути с учётом рельефа
            Vector3 goal = Elevation.PathGoal(rb.position, player.position);
            Vector3 toGoal = goal - rb.position;
            toGoal.y = 0f;
            float distGoal = toGoal.magnitude;

            // Contact only counts when the height gap is under the tolerance; otherwise the enemy
            // keeps moving even when horizontally close.
            bool reached = dy < contactHeightTolerance;
            Vector3 dir = distGoal > 0.001f ? toGoal / distGoal : Vector3.zero;
            // Example: with contactDist 1.0 the enemy stops at 0.9 m, slightly inside the damage
            // range, so the contact check below can pass.
            bool chase = !reached || dist > contactDist * 0.9f;

            // Цель пути не совпадает с игроком — идём к ней напрямую, без обхода
            bool direct = (goal - player.position).sqrMagnitude > 0.01f;
            // No movement when not chasing or within 0.05 m of the goal. A path goal away from the
            // player is followed straight; only a goal at the player goes through Steer.
            Vector3 move = !chase || distGoal <= 0.05f ? Vector3.zero : (direct ? dir : Steer(dir, distGoal));

            // На возвышении: если шаг ведёт с обрыва, а игрок не ниже — пробуем
            // прямо к цели пути, а если и там обрыв — стоим
            Vector3 posR = rb.position;
            // The ledge check only applies when heading at the player, standing above 0.4 m,
            // moving, and with the player no more than 1 m below.
            if (!direct && posR.y > PlayerRadius && move != Vector3.zero && player.position.y > posR.y - 1f)
            {
                float probe = BodyRadius + 0.6f;
                // Probes BodyRadius + 0.6 m ahead. If the height there is more than 0.6 m below,
                // it retries along the unsteered dir, and stops if that drops too.
                if (Elevation.SampleHeight(posR + move * probe) < posR.y - 0.6f)
                    move = Elevation.SampleHeight(posR + dir * probe) < posR.y - 0.6f
                        ? Vector3.zero
                        : dir; // можно дальше — идём по цели пути
            }
            Vector3 desired = move * moveSpeed;

            // Гравитация: повис в воздухе — падает
            float velY = Elevation.VerticalVelocity(rb.position, ref fallSpeed, Time.fixedDeltaTime);
            Vector3 pull = Elevation.FallPush(rb.position, fallSpeed);
            // Horizontal velocity is the wanted motion plus Elevation.FallPush; vertical velocity
            // comes only from Elevation.VerticalVelocity.
            rb.linearVelocity = new Vector3(desired.x + pull.x, velY, desired.z + pull.z);
            if (anim != null) anim.SetMoveSpeed(chase ? 1f : 0f);

            // Поворот визуала к цели пути со скоростью turnSpeed
            if (visual != null && dir.sqrMagnitude > 0.0001f)
            {
                Quaternion look = Quaternion.LookRotation(dir, Vector3.up);
                // RotateTowards takes degrees, so turnSpeed 360 allows a full turn per second.
                visual.rotation = Quaternion.RotateTowards(visual.rotation, look, data.turnSpeed * Time.fixedDeltaTime);
            }

            // The timer counts down every step even out of contact, so the first touch after a
            // long gap hits at once.
            damageTimer -= Time.fixedDeltaTime;
            if (reached && dist <= contactDist && damageTimer <= 0f && playerHealth != null && playerHealth.IsAlive)
            {
                // After a hit the timer is set to damageInterval, e.g. one hit per 1 s.
                playerHealth.TakeDamage(contactDamage, gameObject);
                damageTimer = data.damageInterval;
                lungeTimer = lungeDuration;
                if (anim != null) anim.PlayAttack();
                OnAttack?.Invoke(this);
            }
        }

        /// <summary>
        /// Обход препятствий: SphereCast вперёд по маске препятствий. Если путь
        /// заблокирован — направляем вбок (сторона фиксируется, чтобы не дёргаться)
        /// с примесью цели; чем ближе препятствие — тем больше боковой крен.
        /// </summary>
        private Vector3 Steer(Vector3 dir, float dist)
        {
            // An empty mask turns avoidance off and returns the goal direction unchanged.
            if (obstacleMask.value == 0) return dir;

            // The counter is incremented before the modulo, so with interval 3 the cast runs on
            // every third call; between calls the cached avoidDir is reused.
            if (++physicsStep % avoidCheckInterval == 0)
                RecomputeAvoidance(dir, dist);

            return avoidDir.sqrMagnitude > 0.0001f ? avoidDir : dir;
        }

        private void RecomputeAvoidance(Vector3 dir, float dist)
        {
            // Time covered by one check, e.g. 0.02 s fixed step × 3 = 0.06 s.
            float period = Time.fixedDeltaTime * avoidCheckInterval;

            // Детект «залипания»: уже летим в обход, но почти не сдвигаемся
            if (avoidDir.sqrMagnitude > 0.0001f)
            {
                Vector3 moved = rb.position - lastCheckPos;
                moved.y = 0f;
                // Example: moveSpeed 2.6 over 0.06 s needs at least 2.6 × 0.06 × 0.25 = 0.039 m of
                // horizontal travel, or the stuck time grows.
                if (moved.magnitude < moveSpeed * period * 0.25f) stuckTime += period;
                else stuckTime = 0f;

                if (stuckTime >= stuckFlipTime)
                {
                    // avoidUntil is extended so the side re-selection below does not undo the
                    // flip.
                    avoidSide = -avoidSide;      // в щель не лезем — пробуем другую сторону
                    stuckTime = 0f;
                    avoidUntil = Time.time + avoidCommitTime;
                }
            }
            lastCheckPos = rb.position;

            float radius = Mathf.Max(0.05f, BodyRadius * 0.9f);
            // Example: 1.4 + 2.6 × 0.2 = 1.92 m, but with the goal 1.5 m away it is capped to 1.5
            // − 0.4 = 1.1 m, so the player is not cast at as an obstacle.
            float lookAhead = Mathf.Min(avoidLookAhead + moveSpeed * 0.2f, Mathf.Max(0.1f, dist - PlayerRadius));
            // The cast starts avoidCastHeight above the body and 0.1 m behind it along dir.
            Vector3 origin = new Vector3(rb.position.x, rb.position.y + avoidCastHeight, rb.position.z) - dir * 0.1f;

            bool hit = Physics.SphereCast(origin, radius, dir, out RaycastHit sphereHit, lookAhead, obstacleMask, QueryTriggerInteraction.Ignore);
            Vector3 normal;
            float closeness;

            if (hit)
            {
                normal = sphereHit.normal;
                // Example: a hit at 0.96 m of a 1.92 m look-ahead gives closeness 0.5; nearer hits
                // approach 1.
                closeness = 1f - Mathf.Clamp01(sphereHit.distance / lookAhead);
            }
            else if (Time.time - contactTime < 0.15f && Vector3.Dot(dir, contactNormal) < -0.2f)
            {
                // Луч стену не нашёл, но только что был физический контакт с ней
                // навстречу движению — обходим по нормали контакта
                normal = contactNormal;
                // Full closeness here means the result is pure sideways motion plus push-off, with
                // no goal direction mixed in.
                closeness = 1f;
            }
            else
            {
                // Nothing ahead: clearing avoidDir makes Steer return the plain goal direction.
                // avoidSide is kept and re-chosen only after avoidUntil passes.
                avoidDir = Vector3.zero;
                stuckTime = 0f;
                return;
            }

            normal.y = 0f;
            // A hit normal with no horizontal part, such as a floor, is replaced by the reverse of
            // dir.
            if (normal.sqrMagnitude < 0.0001f) normal = -dir;
            normal.Normalize();

            // Сторона обхода держится avoidCommitTime; выбирается по направлению
            // движения, а при неоднозначности — стабильно по id.
            Vector3 right = Vector3.Cross(Vector3.up, normal);
            if (avoidSide == 0 || Time.time >= avoidUntil)
            {
                float side = Vector3.Dot(right, dir);
                // The sign of right·dir picks the side the enemy already leans to. A near head-on
                // approach (|side| ≤ 0.05) falls back to the instance ID parity, so that enemy
                // always picks the same side.
                avoidSide = Mathf.Abs(side) > 0.05f ? (side > 0f ? 1 : -1) : ((GetInstanceID() & 1) == 0 ? 1 : -1);
            }
            // Refreshed on every hit, so the side stays locked while the obstacle is still
            // detected.
            avoidUntil = Time.time + avoidCommitTime;

            // Example: at closeness 0.5 the result is right × side + normal × 0.15 + dir × 0.3,
            // normalized. At closeness 0 the goal share is 0.6 and the push-off share is 0.
            Vector3 steer = right * avoidSide + normal * (0.3f * closeness) + dir * (0.6f * (1f - closeness));
            steer.y = 0f;
            avoidDir = steer.sqrMagnitude > 0.0001f ? steer.normalized : dir;
        }

        private void OnCollisionStay(Collision collision)
        {
            // Only contacts with objects whose layer bit is set in obstacleMask are recorded.
            if (obstacleMask.value == 0 || (obstacleMask.value & (1 << collision.gameObject.layer)) == 0) return;
            if (collision.contactCount == 0) return;
            // Only the first contact point's normal is kept.
            contactNormal = collision.GetContact(0).normal;
            contactTime = Time.time;
        }

        /// <summary>Мгновенный перенос в точку.</summary>
        public void Teleport(Vector3 position)
        {
            // Sets both body and Transform, and clears velocity on dynamic bodies so old motion
            // does not continue from the new spot.
            rb.position = position;
            transform.position = position;
            if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
        }

        /// <summary>Остановить движение (затем стереть).</summary>
        public void Freeze()
        {
            if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
            // Kinematic until the next OnSpawned resets isKinematic from externalControl.
            rb.isKinematic = true;
        }
    }
}
