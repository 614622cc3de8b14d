/*
 * Moves a pooled projectile each frame by sphere-casting along its flight direction, damaging each
 * IDamageable it passes at most once per launch. It stops when its pierce count runs out, when its
 * lifetime ends, or, in ray mode, when it leaves the arena. Launch must follow spawning to set
 * direction, damage, pierce and mode; ray mode swaps in its own speed, radius, scale, lifetime and
 * trail look and never runs out of pierce. OnSpawned clears the hit set and release flag for
 * reuse, Release hands the object back to ObjectPool or deactivates it, and the static OnAnyHit
 * reports damage dealt by any projectile.
 */
using System;
using System.Collections.Generic;
using Firewall.Core;
using Firewall.Systems;
using UnityEngine;

namespace Firewall.Combat
{
    public class Projectile : MonoBehaviour, IPoolable
    {
        [SerializeField, Min(0.1f)] private float speed = 15f;
        [SerializeField, Min(0.1f)] private float lifetime = 1.5f;
        [SerializeField] private LayerMask hitMask;
        [SerializeField, Min(0.01f)] private float hitRadius = 0.25f;
        [SerializeField] private GameObject hitEffectPrefab;
        [SerializeField] private TrailRenderer trail;

        [Header("Луч (Piercing Ray)")]
        [SerializeField] private float raySpeed = 26f;
        [SerializeField] private float rayScale = 2f;
        [SerializeField] private float rayHitRadius = 0.6f;
        [SerializeField] private Color rayTrailColor = new Color(1f, 0.95f, 0.6f);

        [Header("Опционально: доводка к цели")]
        [SerializeField] private bool homing;
        [SerializeField, Min(0f)] private float homingTurnSpeed = 90f;

        /// <summary>
        /// The cast stores at most 32 hits per frame; contacts beyond that are not reported for
        /// that frame.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Instance IDs of objects already damaged during this flight; cleared in OnSpawned so a
        /// reused projectile can hit them again.
        /// </summary>
        private readonly HashSet<int> alreadyHit = new HashSet<int>();

        private Vector3 direction;
        private float damage;
        private int pierceLeft;
        private float lifeTimer;
        private Vector3 baseScale = Vector3.one;
        private GameObject source;
        private Transform homingTarget;
        /// <summary>
        /// Set by Release so Update stops and a second Release does nothing; OnSpawned clears it.
        /// </summary>
        private bool released;
        private bool isRay;
        private float currentSpeed;
        private float currentRadius;
        private float baseTrailWidth;
        private Gradient baseTrailGradient;

        public static event Action<IDamageable, float> OnAnyHit;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetHitEvent() => OnAnyHit = null;

        private void Awake()
        {
            // Prefab scale and trail settings are captured once so Launch scales from them instead
            // of compounding across reuses.
            baseScale = transform.localScale;
            if (trail != null) { baseTrailWidth = trail.widthMultiplier; baseTrailGradient = trail.colorGradient; }
        }

        public void OnSpawned()
        {
            released = false;
            alreadyHit.Clear();
            if (trail != null) trail.Clear();
        }

        public void OnDespawned()
        {
            homingTarget = null;
            source = null;
        }

        public void Launch(Vector3 dir, float dmg, int pierce, GameObject owner, Transform target = null, bool ray = false)
        {
            // The direction is flattened to the horizontal plane; it only regains a vertical part
            // below when the target is far above or below.
            dir.y = 0f;

            // Пуля должна лететь в цель по той же траектории, что и оружие — целимся
            // на грудь цели, а не в пол у её ног, иначе плоская проекция уводит снаряд
            // выше и он пролетает над объектом.
            if (target != null)
            {
                float chestY = target.position.y + 0.6f;
                float yDelta = chestY - transform.position.y;
                float dirLen = dir.magnitude;

                // The vertical aim is kept only when the chest point is more than 1 unit off the
                // projectile's height: launched at y 0 toward a target at y 2, the chest is at
                // 2.6, so it aims there in 3D; a target at y 0 gives 0.6 and the shot stays flat.
                if (Mathf.Abs(yDelta) > 1f && dirLen > 0.0001f)
                {
                    dir = (target.position + Vector3.up * 0.6f) - transform.position;
                }
            }

            // A zero direction falls back to the projectile's own forward axis.
            direction = dir.sqrMagnitude > 0.0001f ? dir.normalized : transform.forward;
            damage = dmg;
            isRay = ray;
            // int.MaxValue marks unlimited pierce and is never decremented; a normal pierce of 0
            // stops at the first damaged target.
            pierceLeft = ray ? int.MaxValue : pierce;
            currentSpeed = ray ? raySpeed : speed;
            currentRadius = ray ? rayHitRadius : hitRadius;
            // Rays get 12 seconds, but Update also releases them as soon as they leave the arena.
            lifeTimer = ray ? 12f : lifetime;
            source = owner;
            homingTarget = ray ? null : target;
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            transform.localScale = baseScale * (ray ? rayScale : 1f);

            if (trail != null)
            {
                trail.widthMultiplier = baseTrailWidth * (ray ? rayScale : 1f);
                if (ray)
                {
                    // Гладкий пылающий градиент — без белого «огарка» в конце.
                    Gradient g = new Gradient();
                    g.SetKeys(
                        new GradientColorKey[]
                        {
                            new GradientColorKey(rayTrailColor, 0f),
                            new GradientColorKey(new Color(1f, 0.5f, 0.1f), 1f)
                        },
                        new GradientAlphaKey[]
                        {
                            new GradientAlphaKey(1f, 0f),
                            new GradientAlphaKey(0f, 1f)
                        });
                    trail.colorGradient = g;
                    trail.time = 0.4f;
                }
                else
                {
                    trail.colorGradient = baseTrailGradient;
                    trail.time = 0.22f;
                }

                // Clearing here drops trail points recorded before Launch set the new scale and
                // colours.
                trail.Clear();
            }
        }

        private void Update()
        {
            if (released) return;

            float dt = Time.deltaTime;
            // A zero frame time skips the frame entirely, so nothing moves, casts or ages.
            if (dt <= 0f) return;

            if (homing && homingTarget != null && homingTarget.gameObject.activeInHierarchy)
            {
                Vector3 toTarget = (homingTarget.position + Vector3.up * 0.6f) - transform.position;
                // A height difference under 1 unit is ignored, matching Launch, so homing stays
                // flat unless the target is clearly above or below.
                if (Mathf.Abs(toTarget.y) < 1f) toTarget.y = 0f;
                if (toTarget.sqrMagnitude > 0.01f)
                    direction = Vector3.RotateTowards(direction, toTarget.normalized, homingTurnSpeed * Mathf.Deg2Rad * dt, 0f);
            }

            // The cast length equals this frame's travel, so targets between the old and new
            // position are swept.
            float step = currentSpeed * dt;
            Vector3 origin = transform.position;

            int count = Physics.SphereCastNonAlloc(
                origin, currentRadius, direction, hits, step, hitMask, QueryTriggerInteraction.Ignore);

            // Процессируем попадания в порядке дистанции — иначе визуально
            // прошитый враг может оказаться не первым в массиве.
            for (int i = 1; i < count; i++)
            {
                RaycastHit v = hits[i];
                int j = i - 1;
                while (j >= 0 && hits[j].distance > v.distance)
                {
                    hits[j + 1] = hits[j];
                    j--;
                }
                hits[j + 1] = v;
            }

            for (int i = 0; i < count; i++)
            {
                Collider col = hits[i].collider;
                // Коллайдеры с общим Rigidbody считаются одним объектом: в alreadyHit
                // кладём instance ID владельца Rigidbody и HP ищем тоже на нём. Так один
                // и тот же враг не получит урон через разные child-коллайдеры.
                Component model = col.attachedRigidbody != null ? (Component)col.attachedRigidbody : col;
                int rootId = model.gameObject.GetInstanceID();

                if (alreadyHit.Contains(rootId)) continue;
                // Colliders without IDamageable, such as walls, are skipped and do not stop the
                // projectile.
                if (!model.TryGetComponent(out IDamageable damageable)) continue;
                if (!damageable.IsAlive) continue;

                alreadyHit.Add(rootId);
                damageable.TakeDamage(damage, source);
                OnAnyHit?.Invoke(damageable, damage);

                Vector3 hitPoint = hits[i].distance > 0f ? hits[i].point : origin;
                SpawnHitEffect(hitPoint);

                // pierceLeft counts further targets allowed after this one: with pierce 2 the
                // first two hits bring it to 0 and the third target is damaged and then stops the
                // projectile.
                if (pierceLeft <= 0)
                {
                    // The projectile is parked at the stopping hit's distance rather than the full
                    // step before release.
                    transform.position = origin + direction * hits[i].distance;
                    Release();
                    return;
                }

                if (pierceLeft != int.MaxValue)
                    pierceLeft--;
            }

            transform.position = origin + direction * step;
            transform.rotation = Quaternion.LookRotation(direction, Vector3.up);

            lifeTimer -= dt;
            // Lifetime decreases only after the move, and the arena check applies to rays only.
            if (lifeTimer <= 0f || (isRay && OutsideArena(transform.position)))
                Release();
        }

        private static bool OutsideArena(Vector3 p)
        {
            GameManager gm = GameManager.Instance;
            // Without a GameManager a half size of 63 is assumed; a point counts as outside only
            // beyond the half size plus a 2 unit margin.
            Vector2 half = gm != null ? gm.ArenaHalfSize : new Vector2(63f, 63f);
            return Mathf.Abs(p.x) > half.x + 2f || Mathf.Abs(p.z) > half.y + 2f;
        }

        private void SpawnHitEffect(Vector3 point)
        {
            if (hitEffectPrefab != null && ObjectPool.Instance != null)
                ObjectPool.Instance.Get(hitEffectPrefab, point, Quaternion.identity);
        }

        private void Release()
        {
            if (released) return;
            released = true;

            if (ObjectPool.Instance != null)
                ObjectPool.Instance.Release(gameObject);
            else
                gameObject.SetActive(false);
        }
    }
}
