/*
 * Runs a three-phase boss fight that is driven by health thresholds. After Spawn places the boss
 * and Entrance plays its rise, Update picks at most one action per frame while no attack is
 * running. It chooses weighted ranged attacks in the first phase, alternating dash and spin in the
 * second, and waves of summoned enemies in the third, with sword slashes in every phase.
 * FixedUpdate moves the boss toward a preferred distance. Each attack is a coroutine wrapped by
 * RunBusy, so the busy flag blocks both new attacks and normal movement until it finishes. Death
 * kills the remaining enemies, plays a finale and switches the game to Victory.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.Systems;

namespace Firewall.Boss
{
    /// <summary>
    /// Финальный босс. Три фазы, каждая — собственный ритм и набор атак.
    /// ФАЗА 1 «Пробуждение»: взрыв тьмы, зона пустоты, призыв, тёмный луч; вблизи — удар мечом.
    /// ФАЗА 2 «Поглощение»: преследование вблизи, рывок и вихрь по очереди, удар мечом.
    /// ФАЗА 3 «Тьма»: призыв армии (много обычных мобов, от простых к сильным) + удар мечом.
    /// Пауза между атаками сокращается при ярости и зависит от сложности.
    /// </summary>
    public class BossController : MonoBehaviour
    {
        /// <summary>
        /// Slash is not in the weighted pick in ChooseAttack; slashes are started directly from
        /// Update by range and timer.
        /// </summary>
        private enum Attack { DarkPulse, VoidZone, Summon, DarkBeam, Slash }

        /// <summary>
        /// The declaration order matters: UpdatePhase compares phases with &lt;=, so a phase can
        /// only move forward in this order.
        /// </summary>
        public enum Phase { Awakening, Consumption, FinalDarkness }

        [Header("Ссылки")]
        [SerializeField] private EnemyController enemy;
        [SerializeField] private EnemyHealth health;
        [SerializeField] private EnemyAnimator anim;
        [SerializeField] private Transform visual;
        /// <summary>
        /// These renderers receive the phase glow colour through a shared MaterialPropertyBlock in
        /// SetGlow.
        /// </summary>
        [SerializeField] private Renderer[] glowRenderers;
        [Tooltip("Сила свечения фаз поверх материалов (1 — заливает модель целиком)")]
        [SerializeField, Range(0f, 1f)] private float glowStrength = 0.3f;
        [SerializeField] private Light coreLight;
        [SerializeField] private EnemySpawner spawner;
        /// <summary>
        /// Pool for the first-phase Summon attack; each minion picks an entry from it at random.
        /// </summary>
        [SerializeField] private EnemyData[] summonPool;
        /// <summary>
        /// Optional. When it is null, minion health, damage and speed multipliers fall back to 1
        /// before the difficulty factors are applied.
        /// </summary>
        [SerializeField] private WaveData waveData;
        [Tooltip("След клинка — включается на время ударов")]
        [SerializeField] private TrailRenderer swordTrail;

        [Header("Эффекты (пул)")]
        [SerializeField] private RingEffect ringPrefab;
        [SerializeField] private RingEffect discPrefab;
        [SerializeField] private BeamEffect beamPrefab;
        [SerializeField] private GameObject burstPrefab;

        [Header("Движение")]
        [SerializeField] private float moveSpeed = 3.2f;
        [SerializeField] private float preferredDistance = 7f;
        [SerializeField] private float turnSpeed = 220f;

        [Header("Фаза 1 — ритм атак (пауза между атаками)")]
        [SerializeField] private float attackCooldown = 2.4f;
        [SerializeField] private float telegraphTime = 1f;
        [Header("Фаза 1 — урон")]
        [SerializeField] private float pulseDamage = 20.7f;
        [SerializeField] private float pulseRadius = 16f;
        [SerializeField] private float pulseDuration = 1.8f;
        [SerializeField] private float voidRadius = 3.2f;
        [SerializeField] private float voidDuration = 6f;
        [SerializeField] private float voidDrainPerSecond = 6.9f;
        [SerializeField] private float beamDamage = 34.5f;
        [SerializeField] private float beamLength = 28f;
        [SerializeField] private float beamWidth = 1.8f;
        /// <summary>
        /// Number of minions placed evenly on a 4-unit circle around the boss by Summon.
        /// </summary>
        [SerializeField] private int summonCount = 6;

        [Header("Меч — рубящий удар (все фазы)")]
        [SerializeField] private float slashDamage = 25.3f;
        [SerializeField] private float slashRange = 4.6f;
        [SerializeField] private float slashRadius = 2.8f;
        [SerializeField] private float slashTelegraph = 0.6f;
        [SerializeField] private float slashCooldown = 1.3f;

        [Header("Фаза 2 — ближний бой")]
        [SerializeField] private float chaseSpeed = 4.6f;
        [SerializeField] private float meleeDistance = 2.6f;
        [Tooltip("Пауза между рывком и вихрем (чередуются)")]
        [SerializeField] private float specialInterval = 5.5f;
        [SerializeField] private float dashDamage = 28.75f;
        [SerializeField] private float dashSpeed = 26f;
        [SerializeField] private float dashMaxDistance = 18f;
        [SerializeField] private float dashWidth = 2.6f;
        [SerializeField] private float dashTelegraph = 0.8f;
        [SerializeField] private float spinDamage = 13.8f;
        [SerializeField] private float spinTick = 0.4f;
        [SerializeField] private float spinRadius = 3.8f;
        [SerializeField] private float spinDuration = 2.8f;
        [SerializeField] private float spinMoveSpeed = 5.8f;
        [Tooltip("Насколько быстро вихрь доворачивает к Ember, град/с")]
        [SerializeField] private float spinTurnRate = 80f;
        [SerializeField] private float spinRotationSpeed = 1080f;
        [Tooltip("Урон по мобам, попавшим под меч (рывок/вихрь), за касание")]
        [SerializeField] private float cleaveMobDamage = 60f;

        [Header("Фаза 3 — призыв армии")]
        [Tooltip("Порядок призыва: от простых к сильным")]
        [SerializeField] private EnemyData[] summonOrder;
        /// <summary>
        /// Minions spawned per SummonArmy call, alternating between an inner and an outer circle.
        /// </summary>
        [SerializeField, Min(1)] private int summonPerType = 20;
        [SerializeField, Min(1f)] private float summonInterval = 8f;
        [Tooltip("Пауза после призыва всех видов, перед новым кругом")]
        [SerializeField, Min(0f)] private float summonCycleRest = 10f;
        [Tooltip("Доля HP призванных мобов от обычных (их много сразу)")]
        [SerializeField, Range(0.1f, 1f)] private float summonHealthFactor = 0.6f;

        /// <summary>
        /// The property id is cached once, so SetGlow does not look up the shader property by
        /// string on every call.
        /// </summary>
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Components above 1 make these colours brighter than plain white when they are used as
        /// emission or effect tint.
        /// </summary>
        private static readonly Color Purple = new Color(0.8f, 0.15f, 1.6f, 0.9f);
        private static readonly Color Danger = new Color(1.6f, 0.2f, 0.5f, 0.8f);
        /// <summary>
        /// Shared static buffer that CleaveMobs reuses to avoid allocating per call. Its contents
        /// are only valid during a single CleaveMobs call.
        /// </summary>
        private static readonly List<EnemyController> TempEnemies = new List<EnemyController>(256);

        private Phase phase;
        /// <summary>
        /// True while an attack, phase transition or entrance coroutine runs. Update then stops
        /// choosing actions and FixedUpdate stops moving the boss.
        /// </summary>
        private bool busy;
        private bool dying;
        private bool enraged;
        private bool spawned;
        /// <summary>
        /// True during the spin's active part. It keeps Update's FacePlayer from fighting the spin
        /// rotation on the visual.
        /// </summary>
        private bool spinning;
        private float cooldownTimer;
        private float slashTimer;
        private float specialTimer;
        /// <summary>
        /// Counts down only in the FinalDarkness phase. PhaseTransition resets it to 1 second so
        /// the first army summon comes soon after the phase begins.
        /// </summary>
        private float summonTimer;
        /// <summary>
        /// Index into summonOrder for the next SummonArmy call. It wraps to 0 after the last type.
        /// </summary>
        private int summonIndex;
        private Attack lastAttack;
        /// <summary>
        /// Number of consecutive picks of lastAttack. ChooseAttack rejects a third identical pick
        /// in a row.
        /// </summary>
        private int repeatCount;
        /// <summary>
        /// Phase two alternates specials, starting with a dash.
        /// </summary>
        private bool nextSpecialIsDash = true;

        private Transform player;
        private Player.EmberHealth playerHealth;
        private Player.EmberLight playerLight;
        private MaterialPropertyBlock block;
        /// <summary>
        /// Resting local position of the visual, captured in Awake. Entrance offsets from it and
        /// then restores it.
        /// </summary>
        private Vector3 visualBasePos;

        /// <summary>Последний призванный босс — для обзора арены.</summary>
        public static BossController Active { get; private set; }
        /// <summary>
        /// Static events outlive any single boss instance, so ResetStatics clears their
        /// subscribers.
        /// </summary>
        public static event System.Action<BossController> OnBossSpawned;
        public static event System.Action<BossController> OnBossDefeated;

        public Phase CurrentPhase => phase;
        public event System.Action<Phase> OnPhaseChanged;
        public EnemyHealth Health => health;
        public bool IsEnraged => enraged;
        public string DisplayName => Loc.T("boss.name");

        /// <summary>Домен загрузки перезагружен — статическим событиям менеджеров нельзя
        /// переживать сцену (иначе следующий матч наследует чужих подписчиков).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at the SubsystemRegistration stage. When domain reload is disabled in the
            // editor, these values would otherwise keep what the previous play session left.
            Active = null;
            OnBossSpawned = null;
            OnBossDefeated = null;
        }

        private void Awake()
        {
            // The block is created here before the first SetGlow call, because SetGlow fills it
            // from each renderer and writes it back.
            block = new MaterialPropertyBlock();
            // The visual's local position is captured before Entrance starts moving it.
            if (visual != null) visualBasePos = visual.localPosition;
            // The sword trail starts with emission off.
            SetTrail(false);
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps exactly one HandleDeath
            // handler while the object is active.
            if (health != null) health.OnDeath += HandleDeath;
        }

        private void OnDisable()
        {
            if (health != null) health.OnDeath -= HandleDeath;
            // Active is cleared only if it still points at this boss, so disabling an older boss
            // does not erase a newer one.
            if (Active == this) Active = null;
        }

        /// <summary>Призыв на расстоянии от игрока, в случайном направлении.</summary>
        public void Spawn()
        {
            // Later calls do nothing, so the boss can only be placed once.
            if (spawned) return;
            spawned = true;
            // GameManager.Instance is used without a null check here, so Spawn has to be called
            // while the manager exists.
            GameManager gm = GameManager.Instance;
            player = gm.Player;
            playerHealth = gm.PlayerHealth;
            playerLight = gm.PlayerLight;

            // A random horizontal direction scaled to 12 units puts the boss 12 units from the
            // player, and the spawner can then pull that point back inside the arena.
            Vector2 side = Random.insideUnitCircle.normalized;
            Vector3 pos = player.position + new Vector3(side.x, 0f, side.y) * 12f;
            if (spawner != null) pos = spawner.ClampToArena(pos);
            transform.position = pos;
            gameObject.SetActive(true);
            Active = this;
            // Entrance sets busy immediately, so no attack starts during the rise.
            StartCoroutine(Entrance());
        }

        private IEnumerator Entrance()
        {
            busy = true;
            // Health is set up one frame after the object is activated, scaled by the difficulty
            // boss-health factor.
            yield return null;
            if (enemy != null && enemy.Data != null)
                health.Setup(enemy.Data.maxHealth * DifficultyManager.BossHealth);
            // Damage is ignored until the rise animation ends.
            health.Invulnerable = true;
            SetGlow(new Color(0.45f, 0.08f, 0.8f));
            OnBossSpawned?.Invoke(this);

            PlayBurst(transform.position, 6f, Purple * 2f, 0.8f);
            float t = 0f;
            while (t < 1.6f)
            {
                t += Time.deltaTime;
                if (visual != null)
                    visual.localPosition = visualBasePos + Vector3.down * (3f * (1f - Mathf.SmoothStep(0f, 1f, t / 1.6f)));
                yield return null;
            }
            if (visual != null) visual.localPosition = visualBasePos;
            health.Invulnerable = false;
            busy = false;
            // The first ranged attack waits one more second after the entrance.
            cooldownTimer = 1f;
        }

        public void Enrage()
        {
            enraged = true;
            // Enrage only sets a flag and colour. Its effects come from the enraged checks in
            // Rate, Telegraph, movement and the individual attacks.
            SetGlow(new Color(2.0f, 0.1f, 0.3f));
        }

        /// <summary>
        /// Scales every cooldown. For example, with a difficulty factor of 1 the enraged rate is
        /// 0.6, so the 2.4 s attack pause becomes 1.44 s.
        /// </summary>
        private float Rate => (enraged ? 0.6f : 1f) * DifficultyManager.BossCooldown;
        /// <summary>
        /// Enraged telegraphs are 20% shorter: the default 1 s wind-up becomes 0.8 s.
        /// </summary>
        private float Telegraph => telegraphTime * (enraged ? 0.8f : 1f);
        private float Dmg => DifficultyManager.BossDamage;

        /// <summary>
        /// Distance in the horizontal plane only, because Flat zeroes the height of both points.
        /// </summary>
        private float DistToPlayer => Vector3.Distance(Flat(player.position), Flat(transform.position));

        private void Update()
        {
            GameManager gm = GameManager.Instance;
            // The boss does nothing before Spawn, while dying, or when the game is not in its
            // playing state.
            if (!spawned || dying || gm == null || !gm.IsPlaying || player == null) return;
            float dt = Time.deltaTime;

            // UpdatePhase runs before the busy check, so crossing a health threshold can interrupt
            // an attack that is in progress.
            UpdatePhase();
            if (!spinning) FacePlayer(dt);

            // These timers keep counting down while busy, so the time an attack takes is counted
            // toward the next cooldown.
            slashTimer -= dt;
            specialTimer -= dt;
            if (phase == Phase.FinalDarkness) summonTimer -= dt;

            // Everything below starts a new action and is skipped while one is running.
            if (busy) return;
            switch (phase)
            {
                case Phase.Awakening:
                    cooldownTimer -= dt;
                    // Одна атака за раз, каждая — свой телеграф.
                    if (DistToPlayer <= slashRange && slashTimer <= 0f) { Run(Slash()); break; }
                    if (cooldownTimer > 0f) break;
                    Run(RangedAttack(ChooseAttack()));
                    break;
                case Phase.Consumption:
                    // A special fires when its timer expires. It can also fire early when the
                    // player is over 14 units away and at least half the interval has passed: with
                    // a rate of 1 that is below 5.5 × 0.5 = 2.75 s remaining.
                    if (specialTimer <= 0f || (DistToPlayer > 14f && specialTimer < specialInterval * Rate * 0.5f))
                    {
                        specialTimer = specialInterval * Rate;
                        // The next special is flipped before this one runs, so dash and spin
                        // alternate even if the phase interrupts one of them.
                        bool dash = nextSpecialIsDash;
                        nextSpecialIsDash = !nextSpecialIsDash;
                        Run(dash ? Dash() : Spin());
                    }
                    else if (DistToPlayer <= slashRange && slashTimer <= 0f) Run(Slash());
                    break;
                case Phase.FinalDarkness:
                    // Summoning has priority over slashing in the last phase, and it is skipped
                    // entirely when no summon order is set.
                    if (summonTimer <= 0f && summonOrder != null && summonOrder.Length > 0) { Run(SummonArmy()); break; }
                    if (DistToPlayer <= slashRange && slashTimer <= 0f) Run(Slash());
                    break;
            }
        }

        /// <summary>
        /// Every attack goes through RunBusy, which holds busy for exactly as long as the nested
        /// coroutine runs.
        /// </summary>
        private void Run(IEnumerator attack) => StartCoroutine(RunBusy(attack));
        private IEnumerator RunBusy(IEnumerator attack)
        {
            busy = true;
            // Yielding an IEnumerator runs it as a nested coroutine and resumes only after it
            // completes.
            yield return attack;
            busy = false;
        }

        // === Движение (сдвиг оболочки скриптом, как у обычных врагов) ===

        private void FixedUpdate()
        {
            GameManager gm = GameManager.Instance;
            // The boss does not walk while busy, so attacks that move it (dash, spin) control its
            // position themselves.
            if (!spawned || dying || busy || gm == null || !gm.IsPlaying || player == null) return;
            Vector3 toP = player.position - transform.position;
            toP.y = 0f;
            float dist = toP.magnitude;
            if (dist < 0.01f) return;
            // Phases two and three close in to melee distance at chase speed; phase one keeps its
            // preferred range.
            bool melee = phase != Phase.Awakening;
            float target = melee ? meleeDistance : preferredDistance;
            float speed = (melee ? chaseSpeed : moveSpeed) * (enraged ? 1.25f : 1f);
            float delta = dist - target;
            // A 0.5-unit dead zone around the target distance stops the boss from jittering back
            // and forth.
            if (Mathf.Abs(delta) < 0.5f)
            {
                anim?.SetMoveSpeed(0.3f);
                return;
            }
            // It moves toward the player when too far and away when too close, limited per step.
            // For example, at 10 units with a target of 7 and speed 3.2 it steps 0.064 closer per
            // 0.02 s physics step; at 5 units the sign flips and it backs off.
            Vector3 step = (toP / dist) * (Mathf.Sign(delta) * Mathf.Min(Mathf.Abs(delta), speed * Time.fixedDeltaTime));
            MoveTo(transform.position + step);
            anim?.SetMoveSpeed(1f);
        }

        private void MoveTo(Vector3 p)
        {
            // Each script-driven move is clamped to the arena, and the current height is kept.
            if (spawner != null) p = spawner.ClampToArena(p);
            p.y = transform.position.y;
            transform.position = p;
        }

        private void FacePlayer(float dt)
        {
            if (visual == null) return;
            Vector3 dir = player.position - transform.position;
            dir.y = 0f;
            // Facing is skipped when the player is almost on top of the boss, where LookRotation
            // would get a near-zero direction.
            if (dir.sqrMagnitude < 0.01f) return;
            // Rotation is capped at turnSpeed degrees per second, so the boss turns smoothly
            // instead of snapping.
            visual.rotation = Quaternion.RotateTowards(visual.rotation, Quaternion.LookRotation(dir), turnSpeed * dt);
        }

        // === Фазы ===

        private void UpdatePhase()
        {
            float n = health.Normalized;
            // Thresholds on normalized health: above 0.66 is phase one, above 0.33 is phase two,
            // and the rest is phase three. For example, 0.5 gives Consumption.
            var next = n > 0.66f ? Phase.Awakening : n > 0.33f ? Phase.Consumption : Phase.FinalDarkness;
            // Healing back over a threshold never returns the boss to an earlier phase.
            if (next <= phase) return;
            phase = next;
            OnPhaseChanged?.Invoke(phase);
            // Stops every running coroutine on this component, including the current attack, its
            // RunBusy wrapper and any void drain. The cleanup after it restores what those
            // coroutines would have reset.
            StopAllCoroutines();
            spinning = false;
            SetTrail(false);
            StartCoroutine(PhaseTransition());
        }

        private IEnumerator PhaseTransition()
        {
            // The transition takes over busy from the stopped RunBusy, and the boss is
            // invulnerable for its 1.2 s.
            busy = true;
            health.Invulnerable = true;
            anim?.PlayHit();
            PlayBurst(transform.position, 8f, Purple * 2.5f, 0.6f);
            SetGlow(phase == Phase.FinalDarkness ? new Color(1.5f, 0.1f, 1.2f) : new Color(0.9f, 0.12f, 1.1f));
            yield return new WaitForSeconds(1.2f);
            health.Invulnerable = false;
            busy = false;
            // Возвращение фаз не должно мгновенно совпасть с ведущей атакой — тайминг механики.
            specialTimer = 1.5f;
            summonTimer = 1f;
            // Each entry into a phase restarts the army sequence from the weakest type.
            summonIndex = 0;
            slashTimer = 0.5f;
        }

        // === Способности ===

        private Attack ChooseAttack()
        {
            // Веса атак в порядке Attack: пульс, зона, призыв, луч.
            float[] w = { 3f, 2f, 2f, 2.5f };
            // The loop rerolls up to 8 times if a third repeat is drawn. If every try fails, it
            // returns DarkPulse without updating the repeat tracking.
            for (int tries = 0; tries < 8; tries++)
            {
                float total = 0f;
                foreach (float x in w) total += x;
                float roll = Random.value * total;
                int index = 0;
                // Walks the cumulative weights. With a total of 9.5, a roll of 4 passes pulse (3)
                // and lands in zone (3 to 5); a roll that is never used up defaults to the last
                // index, DarkBeam.
                for (; index < w.Length - 1; index++)
                {
                    roll -= w[index];
                    if (roll <= 0f) break;
                }
                var a = (Attack)index;
                // Не больше двух одинаковых атак подряд — разнообразие важнее случайности.
                if (a != lastAttack || repeatCount < 2)
                {
                    repeatCount = a == lastAttack ? repeatCount + 1 : 1;
                    lastAttack = a;
                    return a;
                }
            }
            return Attack.DarkPulse;
        }

        private IEnumerator RangedAttack(Attack a)
        {
            switch (a)
            {
                case Attack.DarkPulse: yield return DarkPulse(); break;
                case Attack.VoidZone: yield return VoidZone(); break;
                case Attack.Summon: yield return Summon(); break;
                case Attack.DarkBeam: yield return DarkBeam(); break;
            }
            // The cooldown starts only after the attack finishes, so pauses are measured from its
            // end.
            cooldownTimer = attackCooldown * Rate;
        }

        /// <summary>Взрыв тьмы: расширяющееся кольцо, задевающее Ember на фронте волны.</summary>
        private IEnumerator DarkPulse()
        {
            // The centre is fixed at cast time, so the wave stays where it started even if the
            // boss moves.
            Vector3 c = transform.position;
            PlayRing(c, 3.5f, 3.5f, Danger, Telegraph, true);
            anim?.PlayAttack();
            yield return new WaitForSeconds(Telegraph);
            PlayRing(c, 0.5f, pulseRadius, Purple * 1.5f, pulseDuration, true);
            bool hit = false;
            float t = 0f;
            while (t < pulseDuration)
            {
                t += Time.deltaTime;
                float r = Mathf.Lerp(0.5f, pulseRadius, t / pulseDuration);
                float d = Vector3.Distance(Flat(player.position), Flat(c));
                // The player is hit once when within 0.9 units of the expanding front. The radius
                // grows from 0.5 to 16 over 1.8 s, so a player 8 units away is hit around t ≈ 0.87
                // s.
                if (!hit && Mathf.Abs(d - r) < 0.9f)
                {
                    hit = true;
                    playerHealth.TakeDamage(pulseDamage * Dmg, gameObject);
                }
                yield return null;
            }
        }

        /// <summary>Зона пустоты: две тёмные зоны, из которых пламя Ember утекает.</summary>
        private IEnumerator VoidZone()
        {
            var centers = new List<Vector3>(2);
            for (int i = 0; i < 2; i++)
            {
                Vector3 p = Flat(player.position);
                // The first zone lands on the player; the second is offset up to 5 units on each
                // horizontal axis.
                if (i > 0) p += new Vector3(Random.Range(-5f, 5f), 0f, Random.Range(-5f, 5f));
                if (spawner != null) p = spawner.ClampToArena(p);
                centers.Add(p);
                PlayRing(p, voidRadius, voidRadius, Danger, Telegraph, true);
                PlayRing(p, 0f, voidRadius, Danger * 0.6f, Telegraph, false);
            }
            anim?.PlayAttack();
            yield return new WaitForSeconds(Telegraph);
            foreach (Vector3 p in centers)
                PlayRing(p, voidRadius, voidRadius, new Color(0.35f, 0.05f, 0.6f, 0.85f), voidDuration, false);
            // The drain runs as a separate coroutine, so the attack and busy end after 0.4 s while
            // the zones keep draining for voidDuration.
            StartCoroutine(VoidDrain(centers));
            yield return new WaitForSeconds(0.4f); // атака завершается, пока зона тянет
        }

        private IEnumerator VoidDrain(List<Vector3> centers)
        {
            float t = 0f;
            // The drain stops early when the boss starts dying.
            while (t < voidDuration && !dying)
            {
                t += Time.deltaTime;
                Vector3 pp = Flat(player.position);
                foreach (Vector3 c in centers)
                {
                    if ((pp - c).sqrMagnitude <= voidRadius * voidRadius)
                    {
                        playerLight.Spend(voidDrainPerSecond * Time.deltaTime);
                        // Standing in both overlapping zones drains only once per frame.
                        break;
                    }
                }
                yield return null;
            }
        }

        /// <summary>Призыв (фаза 1): несколько обычных врагов вокруг босса.</summary>
        private IEnumerator Summon()
        {
            anim?.PlayAttack();
            PlayRing(transform.position, 0.5f, 5f, Purple, Telegraph * 0.8f, true);
            yield return new WaitForSeconds(Telegraph * 0.8f);
            if (summonPool != null && summonPool.Length > 0)
            {
                // Minions are spread evenly on a 4-unit circle around the boss, each with a random
                // type from the pool.
                for (int i = 0; i < summonCount; i++)
                    SpawnMinion(summonPool[Random.Range(0, summonPool.Length)], RingPoint(i, summonCount, 4f));
            }
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>Тёмный луч: наводка доворачивает за Ember, затем залп вдоль линии.</summary>
        private IEnumerator DarkBeam()
        {
            // A pooled beam serves as the aiming telegraph; without a beam prefab the attack still
            // runs, just with no visual.
            BeamEffect tele = beamPrefab != null
                ? ObjectPool.Instance.Get(beamPrefab, transform.position, Quaternion.identity)
                : null;
            Vector3 dir = Flat(player.position - transform.position).normalized;
            float tele1 = Telegraph * 0.8f;
            // With a 1 s telegraph the aim tracks for 0.8 s, then holds still for 0.45 s before
            // firing.
            float tele2 = Telegraph * 0.45f;
            if (tele != null) tele.Play(transform.position, dir, beamLength, 0.35f, Danger, tele1 + tele2);
            anim?.PlayAttack();

            float t = 0f;
            while (t < tele1)
            {
                t += Time.deltaTime;
                // The aim turns toward the player at up to 1.5 radians per second, so a player
                // moving sideways fast enough can outrun it.
                dir = Vector3.RotateTowards(dir, Flat(player.position - transform.position).normalized, 1.5f * Time.deltaTime, 0f);
                if (tele != null) tele.SetPose(transform.position, dir, beamLength, 0.35f);
                yield return null;
            }
            yield return new WaitForSeconds(tele2);

            // Origin and direction are locked at fire time for the hit check.
            Vector3 origin = transform.position;
            if (beamPrefab != null)
                ObjectPool.Instance.Get(beamPrefab, origin, Quaternion.identity)
                    .Play(origin, dir, beamLength, beamWidth, Purple * 2.5f, 0.5f);

            bool hit = false;
            t = 0f;
            while (t < 0.5f)
            {
                t += Time.deltaTime;
                // The player is hit once during the 0.5 s burst if their flat distance to the beam
                // segment is below half the width plus 0.4, which is 1.3 units at the default
                // width.
                if (!hit && DistanceToSegment(Flat(player.position), Flat(origin), Flat(origin) + dir * beamLength)
                         < beamWidth * 0.5f + 0.4f)
                {
                    hit = true;
                    playerHealth.TakeDamage(beamDamage * Dmg, gameObject);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Рубящий удар мечом: круг перед оболочкой предупреждает об ударе,
        /// после замаха урон получает Ember, если стоит внутри круга.
        /// </summary>
        private IEnumerator Slash()
        {
            Vector3 toPlayer = Flat(player.position - transform.position).normalized;
            if (toPlayer.sqrMagnitude < 0.01f)
                toPlayer = visual != null ? Flat(visual.forward).normalized : Vector3.forward;
            // The circle's centre is placed just under one radius ahead (2.66 units at the default
            // 2.8), so its edge nearly touches the boss.
            Vector3 center = Flat(transform.position) + toPlayer * (slashRadius * 0.95f);
            float tele = slashTelegraph * (enraged ? 0.8f : 1f);

            PlayRing(center, slashRadius, slashRadius, Danger, tele, true);
            PlayRing(center, 0f, slashRadius, Danger * 0.6f, tele, false);
            SetTrail(true);
            // The wind-up is split 55% / 45% around the swing animation, and damage lands at the
            // end of the full telegraph.
            yield return new WaitForSeconds(tele * 0.55f);

            anim?.PlayAttack(); // меч уходит за спину
            yield return new WaitForSeconds(tele * 0.45f);

            PlayRing(center, slashRadius * 0.4f, slashRadius * 1.1f, Purple * 2f, 0.25f, true);
            // Damage is checked once, against the player's position at the moment of impact.
            if ((Flat(player.position) - center).sqrMagnitude <= slashRadius * slashRadius)
                playerHealth.TakeDamage(slashDamage * Dmg, gameObject);

            yield return new WaitForSeconds(0.25f); // полёт через дугу и отскок за спину
            SetTrail(false);
            // The slash cooldown starts after the recovery, so the next slash comes no sooner than
            // slashCooldown × Rate after this one ends.
            slashTimer = slashCooldown * Rate;
        }

        /// <summary>
        /// Рывок: линия наводки доворачивает за Ember, затем оболочка проносится по ней,
        /// нанося урон Ember и мобам на пути.
        /// </summary>
        private IEnumerator Dash()
        {
            Vector3 start = Flat(transform.position);
            Vector3 dir = Flat(player.position - transform.position).normalized;
            // Dash length overshoots the player by 4 units, clamped to between 7 and
            // dashMaxDistance. For example, 5 away gives 9, 2 away gives 7 and 20 away gives 18.
            float len = Mathf.Clamp(DistToPlayer + 4f, 7f, dashMaxDistance);

            BeamEffect tele = beamPrefab != null
                ? ObjectPool.Instance.Get(beamPrefab, transform.position, Quaternion.identity)
                : null;
            float tele1 = dashTelegraph * 0.65f * (enraged ? 0.8f : 1f);
            float tele2 = dashTelegraph * 0.35f * (enraged ? 0.8f : 1f);
            if (tele != null) tele.Play(start, dir, len, dashWidth, Danger * 0.8f, tele1 + tele2);
            anim?.SetMoveSpeed(0f);

            float t = 0f;
            // During the first part of the telegraph the line follows the boss's position, turns
            // toward the player at 2.5 rad/s and updates its length. It then stays fixed for
            // tele2.
            while (t < tele1)
            {
                t += Time.deltaTime;
                start = Flat(transform.position);
                Vector3 want = Flat(player.position - transform.position);
                if (want.sqrMagnitude > 0.01f)
                    dir = Vector3.RotateTowards(dir, want.normalized, 2.5f * Time.deltaTime, 0f);
                len = Mathf.Clamp(DistToPlayer + 4f, 7f, dashMaxDistance);
                if (tele != null) tele.SetPose(start, dir, len, dashWidth);
                if (visual != null) visual.rotation = Quaternion.LookRotation(dir);
                yield return null;
            }
            yield return new WaitForSeconds(tele2);

            SetTrail(true);
            anim?.PlayAttack();
            bool hit = false;
            float travelled = 0f;
            float speed = dashSpeed * (enraged ? 1.15f : 1f);
            // Travel counts requested distance, so when MoveTo clamps the boss at the arena edge
            // the dash still ends after len.
            while (travelled < len)
            {
                float step = Mathf.Min(speed * Time.deltaTime, len - travelled);
                travelled += step;
                MoveTo(transform.position + dir * step);
                // The player is hit at most once, within half the dash width plus 0.7 of the boss
                // centre (2.0 units at the default).
                if (!hit && (Flat(player.position) - Flat(transform.position)).sqrMagnitude <= Sq(dashWidth * 0.5f + 0.7f))
                {
                    hit = true;
                    playerHealth.TakeDamage(dashDamage * Dmg, gameObject);
                }
                // Enemies near the path take damage every frame, scaled by frame time.
                CleaveMobs(Flat(transform.position), dashWidth * 0.6f, cleaveMobDamage * 10f * Time.deltaTime);
                yield return null;
            }
            PlayBurst(transform.position, 4f, Purple * 2f, 0.4f);
            yield return new WaitForSeconds(0.45f);
            SetTrail(false);
        }

        /// <summary>
        /// Вихрь: после предупреждения оболочка вращается и идёт к Ember, доворачивая
        /// на spinTurnRate град/с; раз в spinTick урон всем в пределах spinRadius.
        /// </summary>
        private IEnumerator Spin()
        {
            // Предупреждение тем же языком, что у всех вложенных атак.
            float tele = Telegraph * 0.7f;
            PlayRing(transform.position, spinRadius, spinRadius, Danger, tele, true);
            PlayRing(transform.position, 0f, spinRadius, Danger * 0.5f, tele, false);
            anim?.PlayAttack();
            yield return new WaitForSeconds(tele);

            // Set after the telegraph, so the boss keeps facing the player during the warning and
            // only the spin drives the visual's rotation afterwards.
            spinning = true;
            SetTrail(true);
            Vector3 dir = Flat(player.position - transform.position).normalized;
            float t = 0f;
            float tick = 0f;
            float ringTimer = 0f;
            // An enraged spin lasts 20% longer (3.36 s at the default) and moves 20% faster.
            float dur = spinDuration * (enraged ? 1.2f : 1f);
            while (t < dur)
            {
                float dt = Time.deltaTime;
                t += dt;
                if (visual != null) visual.Rotate(0f, spinRotationSpeed * dt, 0f, Space.World);

                Vector3 want = Flat(player.position - transform.position);
                if (want.sqrMagnitude > 0.01f)
                    dir = Vector3.RotateTowards(dir, want.normalized, spinTurnRate * Mathf.Deg2Rad * dt, 0f);
                MoveTo(transform.position + dir * (spinMoveSpeed * (enraged ? 1.2f : 1f) * dt));

                // A new warning ring is emitted every 0.3 s while spinning.
                ringTimer -= dt;
                if (ringTimer <= 0f)
                {
                    ringTimer = 0.3f;
                    PlayRing(transform.position, spinRadius * 0.6f, spinRadius, Purple * 1.2f, 0.3f, true);
                }

                tick -= dt;
                // The tick starts at 0, so the first damage lands on the first spin frame. At
                // defaults that gives 7 ticks over 2.8 s.
                if (tick <= 0f)
                {
                    tick = spinTick;
                    if ((Flat(player.position) - Flat(transform.position)).sqrMagnitude <= spinRadius * spinRadius)
                        playerHealth.TakeDamage(spinDamage * Dmg, gameObject);
                    CleaveMobs(Flat(transform.position), spinRadius, cleaveMobDamage);
                }
                anim?.SetMoveSpeed(1f);
                yield return null;
            }
            spinning = false;
            SetTrail(false);
            // The hit animation and 0.9 s pause leave an opening after the spin.
            anim?.PlayHit();
            yield return new WaitForSeconds(0.9f);
        }

        /// <summary>Урон мечом по мобам в радиусе, кроме самого босса.</summary>
        private void CleaveMobs(Vector3 center, float radius, float damage)
        {
            // A zero or negative damage value skips the scan entirely.
            if (damage <= 0f) return;
            // Targets are collected first and damaged afterwards, so the registry is not iterated
            // while damage is being applied.
            TempEnemies.Clear();
            foreach (EnemyController other in EnemyRegistry.ActiveEnemies)
            {
                if (other == null || other == enemy || !other.IsAlive) continue;
                if ((Flat(other.transform.position) - center).sqrMagnitude > radius * radius) continue;
                TempEnemies.Add(other);
            }
            foreach (EnemyController other in TempEnemies) other.Health.TakeDamage(damage, gameObject);
        }

        /// <summary>Призыв (фаза 3): по одному виду мобов за раз, от простых к сильным.</summary>
        private IEnumerator SummonArmy()
        {
            // The index is clamped so a summonOrder shorter than the saved index cannot go out of
            // range.
            EnemyData data = summonOrder[Mathf.Clamp(summonIndex, 0, summonOrder.Length - 1)];
            anim?.PlayAttack();
            SetTrail(true);

            var points = new List<Vector3>(summonPerType);
            for (int i = 0; i < summonPerType; i++)
                points.Add(RingPoint(i, summonPerType, i % 2 == 1 ? 8.5f : 5.5f, i % 2 == 1 ? 0.5f : 0f));
            foreach (Vector3 p in points) PlayRing(p, 0.3f, 1.1f, Purple, 1f);
            PlayRing(transform.position, 0.5f, 9f, Purple * 1.5f, 1f);
            yield return new WaitForSeconds(1f);

            foreach (Vector3 p in points) SpawnMinion(data, p, summonHealthFactor);
            PlayBurst(transform.position, 6f, Purple * 2f, 0.5f);
            SetTrail(false);
            summonIndex++;
            // After the last type the index wraps. The longer rest applies then (10 s at default,
            // 7.5 s enraged); otherwise the wait is 8 s, or 6 s enraged.
            bool cycleDone = summonIndex >= summonOrder.Length;
            if (cycleDone) summonIndex = 0;
            summonTimer = (cycleDone ? summonCycleRest : summonInterval) * (enraged ? 0.75f : 1f);
            // A short slash timer lets the boss slash soon after the summon.
            slashTimer = 0.4f;
            yield return new WaitForSeconds(0.4f);
        }

        private Vector3 RingPoint(int i, int count, float radius, float angleOffset = 0f)
        {
            // Points are evenly spaced by index. The boss's x position adds a rotation of 0.13 rad
            // per unit, so the pattern's orientation changes with where the boss stands.
            float ang = (i + angleOffset) * Mathf.PI * 2f / count + transform.position.x * 0.13f;
            return transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius;
        }

        private void SpawnMinion(EnemyData data, Vector3 p, float healthFactor = 1f)
        {
            // Without a spawner or data, nothing is spawned.
            if (spawner == null || data == null) return;
            float t = GameManager.Instance.RunTime;
            // Multipliers combine the wave curve at the current run time with the difficulty
            // factors. Only health is scaled by healthFactor.
            float hm = (waveData != null ? waveData.HealthMultiplier(t) : 1f) * DifficultyManager.EnemyHealth * healthFactor;
            float dm = (waveData != null ? waveData.DamageMultiplier(t) : 1f) * DifficultyManager.EnemyDamage;
            float sm = (waveData != null ? waveData.SpeedMultiplier(t) : 1f) * DifficultyManager.EnemySpeed;
            spawner.SpawnAt(data, p, hm, sm, dm, false);
        }

        // === Финал ===

        private void HandleDeath()
        {
            // Damage left on the boss (a burn, a bolt in flight) may kill it after Ember faded:
            // the run stays lost.
            if (dying || GameManager.Instance.CurrentState == GameState.GameOver) return;
            // Set before anything else, so a second death event or Update can't act again.
            dying = true;
            // Stops pending attacks and drains so nothing hurts the player during the finale.
            StopAllCoroutines();
            spinning = false;
            SetTrail(false);
            GameManager.Instance.BeginFinish();
            StartCoroutine(DeathSequence());
        }

        private IEnumerator DeathSequence()
        {
            var gm = GameManager.Instance;
            // Protects the player during the finale, with 30 passed as the duration.
            gm.PlayerHealth.GrantInvulnerability(30f);

            // Остальные враги добиты — босс остаётся один.
            var rest = new List<EnemyController>(EnemyRegistry.ActiveEnemies);
            foreach (EnemyController other in rest)
            {
                if (other == enemy || !other.IsAlive) continue;
                // Damage large enough to kill any enemy outright.
                other.Health.TakeDamage(1e9f, gameObject);
            }
            anim?.PlayDeath();

            float t = 0f;
            while (t < 2f)
            {
                t += Time.deltaTime;
                float k = t / 2f;
                // Over 2 s the glow shifts from purple to bright gold, with a flicker whose depth
                // grows to ±20%.
                SetGlow(Color.Lerp(new Color(0.6f, 0.1f, 1f), new Color(6f, 4.5f, 1.5f), k)
                        * (1f + Mathf.Sin(t * 25f) * 0.2f * k));
                if (coreLight != null)
                {
                    coreLight.enabled = true;
                    coreLight.color = new Color(1f, 0.85f, 0.45f);
                    coreLight.intensity = Mathf.Lerp(0f, 25f, k);
                    coreLight.range = Mathf.Lerp(4f, 18f, k);
                }
                yield return null;
            }
            for (int i = 0; i < 3; i++)
                PlayBurst(transform.position, 6f + i * 4f, new Color(3f, 2.4f, 0.8f, 1f), 0.6f + i * 0.2f);
            if (burstPrefab != null)
                ObjectPool.Instance.Get(burstPrefab, transform.position + Vector3.up * 2f, Quaternion.identity);
            // Refills the player's light to its maximum before victory.
            gm.PlayerLight.Restore(gm.PlayerLight.Max, true);
            var emberVisual = gm.Player.GetComponent<Player.EmberLightVisual>();
            if (emberVisual != null) emberVisual.SetVictory();

            t = 0f;
            Vector3 s0 = visual != null ? visual.localScale : Vector3.one;
            // The visual shrinks linearly to zero over 1.2 s and is then hidden.
            while (t < 1.2f)
            {
                t += Time.deltaTime;
                if (visual != null) visual.localScale = s0 * (1f - t / 1.2f);
                yield return null;
            }
            if (visual != null) visual.gameObject.SetActive(false);
            OnBossDefeated?.Invoke(this);
            yield return new WaitForSeconds(1.5f);
            // Victory is set 1.5 s after the defeat event so listeners can react first.
            gm.SetState(GameState.Victory);
        }

        // === Визуал ===

        private void SetTrail(bool on)
        {
            if (swordTrail == null) return;
            swordTrail.emitting = on;
            // Toggling emitting keeps the current trail fading naturally. The component is enabled
            // only when switching on.
            if (on && !swordTrail.enabled) swordTrail.enabled = true;
        }

        private void SetGlow(Color c)
        {
            if (glowRenderers == null) return;
            foreach (Renderer r in glowRenderers)
            {
                if (r == null) continue;
                r.GetPropertyBlock(block);
                // Each renderer's existing block is read first so other properties are kept, and
                // the colour is scaled by glowStrength: at 0.3, a red of 2.0 becomes 0.6.
                block.SetColor(EmissionId, c * glowStrength);
                r.SetPropertyBlock(block);
            }
            health.SetBaseEmission(c * glowStrength);
        }

        /// <summary>Кольцо или диск из пула поверх пола: зона атаки.</summary>
        private void PlayRing(Vector3 c, float from, float to, Color color, float time, bool ring = true)
        {
            RingEffect prefab = ring ? ringPrefab : discPrefab;
            if (prefab == null || ObjectPool.Instance == null) return;
            // Effects are placed on the flattened position lifted 0.06 units above the ground
            // plane. They are skipped if either the prefab or the pool is missing.
            ObjectPool.Instance.Get(prefab, Flat(c) + Vector3.up * 0.06f, Quaternion.identity).Play(to, color, time, from);
        }

        private void PlayBurst(Vector3 c, float radius, Color color, float time)
            => PlayRing(c, 0.5f, radius, color, time, true);

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
        private static float Sq(float x) => x * x;

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // Projects p onto the segment and clamps the projection to its ends. Max guards
            // against a zero-length segment dividing by zero.
            float k = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return Vector3.Distance(p, a + ab * k);
        }
    }
}
