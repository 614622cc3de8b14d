/*
 * Moves the hero's Rigidbody over a rectangular arena: Update reads the move input and turns the
 * child visual, while FixedUpdate turns that input into horizontal velocity under acceleration
 * limits, keeps the body inside the arena bounds and takes vertical speed from Elevation. A dash
 * started by StartDash replaces input-driven velocity while its timer runs, and FaceTowards
 * briefly overrides the facing. Every fifteenth physics step outside a dash, a point found under a
 * surface makes EnsureNotStuck probe nearby points with IsFreeSpot and move the body. Top speed
 * grows as the attached EmberLight runs low.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Firewall.Systems;

namespace Firewall.Player
{
    /// <summary>
    /// Управление героем: плавное движение по горизонтали, вертикаль задаётся высотой уровня.
    /// Держит героя в пределах арены и выводит из-под конструкций.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class EmberController : MonoBehaviour
    {
        [Header("Ссылки")]
        [SerializeField] private InputActionReference moveAction;
        [SerializeField] private EmberStats stats;
        [Tooltip("Дочерний визуал, который поворачивается. Корень с Rigidbody не вращается.")]
        [SerializeField] private Transform visual;
        [Tooltip("Если задана — направление ввода считается относительно камеры (проекция на XZ).")]
        [SerializeField] private Transform cameraTransform;

        [Header("Движение")]
        [Tooltip("м/с² при разгоне")]
        [SerializeField, Min(0.01f)] private float acceleration = 40f;
        [Tooltip("м/с² при торможении")]
        [SerializeField, Min(0.01f)] private float deceleration = 55f;
        [Tooltip("Градусов в секунду")]
        [SerializeField, Min(1f)] private float turnSpeed = 900f;

        [Header("Бег на последнем свете")]
        [Tooltip("Ниже этой доли света Ember ускоряется (спасается бегством)")]
        [SerializeField, Range(0.01f, 1f)] private float lowLightThreshold = 0.25f;
        [Tooltip("Прибавка к скорости при пустом свете: 1 = +100%")]
        [SerializeField, Min(0f)] private float lowLightSpeedBonus = 1f;

        [Header("Арена")]
        [Tooltip("Страховочное ограничение позиции (половина размера арены минус радиус героя).")]
        [SerializeField] private Vector2 arenaHalfSize = new Vector2(19.4f, 19.4f);
        [SerializeField] private Vector2 arenaCenter = Vector2.zero;

        /// <summary>
        /// Read from this object in Awake; RequireComponent ensures a Rigidbody is present.
        /// </summary>
        private Rigidbody rb;
        /// <summary>
        /// Written each frame in Update and consumed in FixedUpdate, so physics steps use the
        /// latest frame's input.
        /// </summary>
        private Vector2 input;
        /// <summary>
        /// Desired horizontal velocity kept between physics steps; its y is never used, because the
        /// vertical speed comes from Elevation each step.
        /// </summary>
        private Vector3 velocity;
        private Vector3 facing = Vector3.forward;
        /// <summary>
        /// Facing forced by FaceTowards; UpdateRotation applies it while overrideTimer is above
        /// zero.
        /// </summary>
        private Vector3 overrideFacing;
        private float overrideTimer;
        /// <summary>
        /// Fixed dash velocity; while dashTimer is positive it replaces input-driven movement.
        /// </summary>
        private Vector3 dashVelocity;
        private float dashTimer;
        /// <summary>
        /// Passed by ref to Elevation.VerticalVelocity, so a fall keeps its speed across physics
        /// steps.
        /// </summary>
        private float fallSpeed;
        private EmberLight emberLight;

        [SerializeField, Min(0.1f)] private float bodyRadius = 0.42f;

        [Header("Защита от застревания")]
        [SerializeField] private LayerMask obstacleMask;
        /// <summary>
        /// Counts physics steps between under-surface checks; it is not advanced during a dash.
        /// </summary>
        private int stuckCheck;

        public Vector3 Velocity => velocity;
        public bool IsMoving => velocity.sqrMagnitude > 0.01f;
        public Vector3 FacingDirection => facing;
        public bool IsDashing => dashTimer > 0f;
        public Vector2 ArenaHalfSize => arenaHalfSize;

        /// <summary>Текущая скорость относительно максимума, 0..1 (всегда реальное движение).</summary>
        public float CurrentSpeedNormalized =>
            stats != null && stats.MoveSpeed > 0f ? velocity.magnitude / stats.MoveSpeed : 0f;

        /// <summary>Множитель максимальной скорости на бегу по последнему свету (1 = без эффекта).</summary>
        public float LowLightSpeedMultiplier
        {
            get
            {
                // Without an EmberLight or with no bonus the multiplier stays neutral.
                if (emberLight == null || lowLightSpeedBonus <= 0f) return 1f;
                // Remaining light is scaled against the threshold: at or above the threshold
                // depletion is 0, at zero light it is 1.
                float depletion = 1f - Mathf.Clamp01(emberLight.Normalized / lowLightThreshold);
                // Smoothstep curve. Example with threshold 0.25 and bonus 1: light at 0.125 gives
                // ratio 0.5, depletion 0.5, t = 0.25 × 2 = 0.5, multiplier 1.5; empty light gives
                // 2.
                float t = depletion * depletion * (3f - 2f * depletion);
                return 1f + lowLightSpeedBonus * t;
            }
        }

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            if (stats == null) stats = GetComponent<EmberStats>();
            emberLight = GetComponent<EmberLight>();
            // Starting facing matches the visual, so the first frame does not snap it to world
            // forward.
            if (visual != null) facing = visual.forward;
        }

        private void OnEnable()
        {
            if (moveAction != null) moveAction.action.Enable();
        }

        private void Update()
        {
            // Input is zeroed while time is paused, so no movement builds up during a pause.
            input = (Time.timeScale > 0f && moveAction != null)
                ? moveAction.action.ReadValue<Vector2>()
                : Vector2.zero;

            // Rotation runs per frame for smooth visuals, while movement runs in FixedUpdate.
            UpdateRotation(Time.deltaTime);
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;

            // Во время рывка движение задаётся снаружи (импульс)
            if (dashTimer > 0f)
            {
                // At expiry the hero leaves the dash at normal top speed along the dash direction;
                // the smoothing below then runs in the same step because the timer is no longer
                // positive.
                dashTimer -= dt;
                velocity = dashVelocity;
                if (dashTimer <= 0f)
                    velocity = dashVelocity.normalized * (stats != null ? stats.MoveSpeed : 5f);
            }

            Vector3 worldDir = GetWorldDirection(input);
            // Without EmberStats a default top speed of 5 is used here and at dash end.
            float targetSpeed = (stats != null ? stats.MoveSpeed : 5f) * LowLightSpeedMultiplier;
            Vector3 target = worldDir * targetSpeed;

            if (dashTimer <= 0f)
            {
                // With no input the target is zero and the stronger deceleration applies, so
                // stopping is quicker than starting.
                float rate = target.sqrMagnitude > 0.0001f ? acceleration : deceleration;
                velocity = Vector3.MoveTowards(velocity, target, rate * dt);
            }

            // Упор в границу арены (арена прямоугольная)
            Vector3 next = rb.position + velocity * dt;
            float minX = arenaCenter.x - arenaHalfSize.x, maxX = arenaCenter.x + arenaHalfSize.x;
            float minZ = arenaCenter.y - arenaHalfSize.y, maxZ = arenaCenter.y + arenaHalfSize.y;
            // Only the axis that would cross the bound is zeroed, so the hero can still slide
            // along the wall. Example with center 0 and half size 19.4: x 19.3, vx 8, dt 0.02
            // gives next x 19.46, so vx becomes 0.
            if (next.x < minX || next.x > maxX) velocity.x = 0f;
            if (next.z < minZ || next.z > maxZ) velocity.z = 0f;

            // Активное выведение: контроллер может быть телепортирован
            Vector3 p = rb.position;
            // Handles a body already outside, which the velocity check cannot undo.
            if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ)
            {
                p.x = Mathf.Clamp(p.x, minX, maxX);
                p.z = Mathf.Clamp(p.z, minZ, maxZ);
                rb.position = p;
            }

            // Эпизодическая проверка: не под конструкцией ли герой
            if (dashTimer <= 0f && ++stuckCheck >= 15)
            {
                stuckCheck = 0;
                if (Elevation.IsUnderSurface(rb.position)) EnsureNotStuck();
            }

            // Плавная вертикаль по высоте поверхности
            float targetY = Elevation.VerticalVelocity(rb.position, ref fallSpeed, dt);
            // Горизонтальный толчок при падении
            Vector3 fp = Elevation.FallPush(rb.position, fallSpeed);
            // Velocity is assigned directly every step, so outside forces on the Rigidbody do not
            // persist past one step.
            rb.linearVelocity = new Vector3(velocity.x + fp.x, targetY, velocity.z + fp.z);
        }

        /// <summary>Свободно ли место (не под конструкцией и не занято препятствием).</summary>
        public bool IsFreeSpot(Vector3 p, float currentY)
        {
            // The sample is taken from a point whose y is the given level, so the same x and z can
            // be checked on different floors.
            p.y = currentY;
            p.y = Elevation.SampleHeight(p);
            if (Elevation.IsUnderSurface(p)) return false;
            if (obstacleMask.value == 0) return true;
            // The capsule spans from just above the ground (bottom sphere center at bodyRadius +
            // 0.1) to 1.2 m up, so floor contact does not count as blocked. A zero mask skips the
            // physics query and checks only the surface.
            return !Physics.CheckCapsule(
                p + Vector3.up * (bodyRadius + 0.1f),
                p + Vector3.up * 1.2f,
                bodyRadius, obstacleMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>Если Ember внутри/под конструкцией — вытолкнуть
        /// в ближайшую свободную точку на проходимой поверхности.</summary>
        public void EnsureNotStuck()
        {
            Vector3 p = rb.position;
            // The current point is tested at its own height first; a free spot means nothing
            // moves.
            if (IsFreeSpot(p, p.y)) return;                 // не застрял

            Vector3 pushed = Elevation.PushOutOfFootprints(p, 0.8f);
            // The pushed point is tested and placed from height 0, unlike the ring candidates,
            // which keep the current height.
            if (IsFreeSpot(pushed, 0f)) { Place(pushed, 0f); return; }

            // Кольцевой поиск ближайшего свободного спота на любом проходимом уровне
            for (float r = 0.6f; r <= 8f; r += 0.6f)
                for (int k = 0; k < 12; k++)
                {
                    // Twelve directions 30 degrees apart; rings step 0.6 m outward up to 8 m,
                    // checking the closest ring first.
                    float a = k * Mathf.PI / 6f;
                    Vector3 c = p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    // If no ring point is free, the body stays where it is.
                    if (IsFreeSpot(c, p.y)) { Place(c, p.y); return; }
                }
        }

        private void Place(Vector3 p, float y)
        {
            p.y = y;
            // The final height comes from the surface sample at y, so the hero lands on that level
            // rather than at the raw y.
            p.y = Elevation.SampleHeight(p);
            rb.position = p;
            // Both positions are set so the Transform matches the Rigidbody at once, and the
            // velocity is cleared so the old motion does not carry the body back.
            transform.position = p;
            rb.linearVelocity = Vector3.zero;
        }

        /// <summary>Рывок умения: кратковременный импульс с фиксированным направлением.</summary>
        public void StartDash(Vector3 dir, float distance, float duration)
        {
            dir.y = 0f;
            // A flat or zero direction, or a non-positive duration, starts no dash.
            if (dir.sqrMagnitude < 0.0001f || duration <= 0f) return;
            dir.Normalize();
            // Constant speed covers the distance in the duration: 6 m over 0.2 s gives 30 m/s.
            dashVelocity = dir * (distance / duration);
            dashTimer = duration;
            facing = dir;
            // Clearing the override lets the dash direction win over a pending FaceTowards.
            overrideTimer = 0f;
        }

        /// <summary>Направление для рывка: ввод, иначе текущее движение, иначе взгляд героя.</summary>
        public Vector3 GetDashDirection()
        {
            Vector3 d = GetWorldDirection(input);
            if (d.sqrMagnitude > 0.01f) return d.normalized;
            if (IsMoving) return new Vector3(velocity.x, 0f, velocity.z).normalized;
            // When idle below 0.1 m/s, the last facing is returned, which is already flat and unit
            // length.
            return facing;
        }

        /// <summary>Временно развернуть героя в сторону действия (например, атаки).</summary>
        public void FaceTowards(Vector3 worldDirection, float duration)
        {
            worldDirection.y = 0f;
            if (worldDirection.sqrMagnitude < 0.0001f) return;
            overrideFacing = worldDirection.normalized;
            // A duration of zero or less leaves the timer not positive, so the override never
            // applies.
            overrideTimer = duration;
        }

        private Vector3 GetWorldDirection(Vector2 raw)
        {
            if (raw.sqrMagnitude < 0.0001f) return Vector3.zero;

            Vector3 forward = Vector3.forward;
            Vector3 right = Vector3.right;
            if (cameraTransform != null)
            {
                // Camera axes are flattened onto the ground plane so camera pitch does not slow or
                // tilt movement.
                forward = Vector3.ProjectOnPlane(cameraTransform.forward, Vector3.up);
                right = Vector3.ProjectOnPlane(cameraTransform.right, Vector3.up);
                // A camera looking straight down has a near-zero flattened forward, so world
                // forward is used instead.
                if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
                forward.Normalize();
                right.Normalize();
            }

            Vector3 dir = forward * raw.y + right * raw.x;
            // Diagonal keyboard input (1,1) has length 1.41 and is cut to 1, while partial stick
            // input below 1 keeps its length.
            return dir.sqrMagnitude > 1f ? dir.normalized : dir;
        }

        private void UpdateRotation(float dt)
        {
            // A zero frame time while paused also stops the override timer from counting down.
            if (dt <= 0f) return;

            if (overrideTimer > 0f)
            {
                overrideTimer -= dt;
                facing = overrideFacing;
            }
            else if (IsMoving)
            {
                // IsMoving requires speed above 0.1 m/s, so facing keeps its last direction when
                // the hero stops.
                facing = new Vector3(velocity.x, 0f, velocity.z).normalized;
            }

            if (visual == null) return;

            Quaternion target = Quaternion.LookRotation(facing, Vector3.up);
            // Only the visual child turns, at up to turnSpeed degrees per second.
            visual.rotation = Quaternion.RotateTowards(visual.rotation, target, turnSpeed * dt);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            // Draws the arena bounds used by FixedUpdate as a thin box at ground level in the
            // editor.
            Gizmos.DrawWireCube(
                new Vector3(arenaCenter.x, 0f, arenaCenter.y),
                new Vector3(arenaHalfSize.x * 2f, 0.1f, arenaHalfSize.y * 2f));
        }
    }
}
