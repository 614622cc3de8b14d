/*
 * Tracks enemy health on top of Damageable. Each hit raises a global event, squashes the visual
 * and, no more often than the flash cooldown allows, flashes emission through a shared
 * MaterialPropertyBlock. Death disables colliders, freezes and unregisters the controller, raises
 * a global death event and, unless death is handled externally, plays the effect and runs a
 * coroutine that shrinks the visual and returns the object to the pool. Setup must run for each
 * new life: it stops leftover coroutines and restores colliders, visual transform and emission.
 */
using System;
using Firewall.Combat;
using Firewall.Systems;
using UnityEngine;

namespace Firewall.Enemies
{
    /// <summary>
    /// Здоровье врага: вспышка белого при попадании, смерть =
    /// выключить коллайдеры + заморозить контроллер + распад и возврат в пул.
    /// </summary>
    public class EnemyHealth : Damageable
    {
        [SerializeField] private Renderer[] flashRenderers;
        /// <summary>
        /// Values above 1 give an HDR emission for the flash.
        /// </summary>
        [SerializeField] private Color flashEmission = new Color(1.5f, 1.3f, 1.5f);
        [SerializeField, Min(0f)] private float flashDuration = 0.08f;
        [Tooltip("Пауза между вспышками: под частыми попаданиями (сферы, поджог) моб не превращается в белый силуэт")]
        [SerializeField, Min(0f)] private float flashCooldown = 0.22f;
        [SerializeField] private Transform visual;
        private Vector3 visualScale = Vector3.one;
        [Tooltip("Сжатие-«пружинка» модели при попадании")]
        [SerializeField, Min(0f)] private float hitPunch = 0.18f;
        [SerializeField, Min(0.01f)] private float hitPunchTime = 0.16f;
        /// <summary>
        /// When set, Die stops after raising OnAnyEnemyDied: no animation, effect, dissolve or pool
        /// release.
        /// </summary>
        [SerializeField] private bool externalDeath;

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Reused for every renderer to avoid allocating a block per hit.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// The colour the flash returns to. Black by default; elites set a glow through
        /// SetBaseEmission.
        /// </summary>
        private Color baseEmission = Color.black;
        private EnemyController controller;
        private EnemyAnimator anim;
        private Collider[] colliders;
        private Vector3 visualPos;
        private float flashTimer;
        private float nextFlashTime;
        private float punchTimer;

        // Глобальные события (UI счётчик и т.п.)
        public static event Action<EnemyController, Vector3> OnAnyEnemyDied;
        public static event Action<EnemyHealth, float> OnAnyEnemyDamaged;

        public bool Invulnerable { get; set; }

        // Доменный перезапуск (Enter Play Mode options): без сброса остаются
        // подписки прошлого запуска
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Cleared on subsystem registration so listeners from a previous play session do not
            // stay attached.
            OnAnyEnemyDied = null;
            OnAnyEnemyDamaged = null;
        }

        /// <summary>Верхняя точка коллайдера — целимся в «голову» с любым масштабом.</summary>
        public Vector3 TopPoint => colliders != null && colliders.Length > 0 && colliders[0] != null
            ? new Vector3(colliders[0].bounds.center.x, colliders[0].bounds.max.y, colliders[0].bounds.center.z)
            : transform.position + Vector3.up * 1.5f;

        protected override void Awake()
        {
            base.Awake();
            controller = GetComponent<EnemyController>();
            anim = GetComponent<EnemyAnimator>();
            // Inactive children are included so Setup and Die toggle every collider.
            colliders = GetComponentsInChildren<Collider>(true);

            block = new MaterialPropertyBlock();
            if (visual != null)
            {
                visualScale = visual.localScale;
                visualPos = visual.localPosition;
            }
        }

        /// <summary>Задать максимум здоровья и сбросить состояние прошлой жизни.</summary>
        public void Setup(float maxHp)
        {
            // отложенный распад/вспышка прошлой жизни не должен
            // доедать только что поднятого врага
            StopAllCoroutines();
            Invulnerable = false;
            // SetMaxHealth comes from Damageable.
            SetMaxHealth(maxHp, true);
            // Re-enables the colliders Die switched off.
            foreach (var c in colliders) c.enabled = true;
            if (visual != null)
            {
                visual.localScale = visualScale;
                visual.localPosition = visualPos;
            }
            flashTimer = 0f;
            // Clearing flashTimer and applying the base colour removes any flash left over from
            // the previous life.
            ApplyEmission(baseEmission);
        }

        /// <summary>Устойчивое свечение (элиты).</summary>
        public void SetBaseEmission(Color c)
        {
            baseEmission = c;
            // While a flash is showing the new colour is only stored; Update applies it when the
            // flash ends.
            if (flashTimer <= 0f) ApplyEmission(baseEmission);
        }

        protected override bool CanTakeDamage(float amount, GameObject source)
        {
            return !Invulnerable;
        }

        protected override void OnAfterDamaged(float dealt, GameObject source)
        {
            OnAnyEnemyDamaged?.Invoke(this, dealt);

            punchTimer = hitPunchTime;

            // Важно: одна чистая вспышка; под частыми попаданиями (сферы, поджог)
            // мобы превращались в белые силуэты
            if (Time.time >= nextFlashTime)
            {
                // Example: 0.08 s flash + 0.22 s cooldown allows at most one flash per 0.3 s. Hits
                // in between still squash and play the hit animation.
                nextFlashTime = Time.time + flashDuration + flashCooldown;
                flashTimer = flashDuration;
                ApplyEmission(flashEmission);
            }

            // Анимация попадания
            if (anim != null && IsAlive) anim.PlayHit();
        }

        private void Update()
        {
            // Попадание: сжатие модели, пружинкой обратно
            if (punchTimer > 0f && visual != null && IsAlive)
            {
                punchTimer -= Time.deltaTime;
                float t = Mathf.Clamp01(punchTimer / hitPunchTime);
                // Example: t runs from 1 to 0 and sin(t·π) peaks mid-way. At a peak of 0.18, x and
                // z grow to 1.18 and y shrinks to 1 − 0.144 = 0.856.
                float squash = Mathf.Sin(t * Mathf.PI) * hitPunch;
                visual.localScale = new Vector3(visualScale.x * (1f + squash), visualScale.y * (1f - squash * 0.8f), visualScale.z * (1f + squash));
                if (punchTimer <= 0f) visual.localScale = visualScale;
            }

            if (flashTimer <= 0f) return;
            flashTimer -= Time.deltaTime;
            // Restores the base colour, elite glow included, when the flash ends.
            if (flashTimer <= 0f) ApplyEmission(baseEmission);
        }

        protected override void Die()
        {
            // The squash is reset before base.Die, since the Update squash only runs while alive.
            if (punchTimer > 0f && visual != null) visual.localScale = visualScale; // сбросить сжатие от удара
            punchTimer = 0f;
            base.Die();

            foreach (var c in colliders) c.enabled = false;

            if (controller != null)
            {
                controller.Freeze();
                // Also removes the enemy from the registry at death, before any pool despawn.
                EnemyRegistry.Unregister(controller);
            }

            Vector3 pos = transform.position;
            // Position is captured before the dissolve moves the visual; the controller may be
            // null.
            OnAnyEnemyDied?.Invoke(controller, pos);

            if (externalDeath) return; // внешний режим: распадом управляет кто-то другой

            // Анимация смерти, затем распад ниже
            if (anim != null) anim.PlayDeath();

            // Эффект смерти (только короткий!)
            var data = controller != null ? controller.Data : null;
            if (data != null && data.deathEffectPrefab != null && ObjectPool.Instance != null)
            {
                ObjectPool.Instance.Get(data.deathEffectPrefab, pos + Vector3.up * 0.5f, Quaternion.identity, null);
            }

            // Анимация + распад (масштаб → 0 сквозь пол) → в пул (коллайдеры
            // уже выключены, анимация короткая — объекты не накапливаются)
            StartCoroutine(DissolveAndRelease(data != null ? data.deathAnimTime : 0f,
                                              data != null ? data.deathDuration : 0.4f));
        }

        private System.Collections.IEnumerator DissolveAndRelease(float animTime, float duration)
        {
            if (anim != null && animTime > 0f)
                yield return new WaitForSeconds(animTime);

            float t = 0f;
            while (t < duration && visual != null)
            {
                t += Time.deltaTime;
                float s = Mathf.Clamp01(t / duration);
                // Quadratic shrink: at s = 0.5 the scale is 0.75 and the visual has sunk 0.2 m; at
                // s = 1 it is zero and 0.4 m down.
                visual.localScale = visualScale * (1f - s * s);
                visual.localPosition = visualPos + Vector3.down * (0.4f * s);
                yield return null;
            }

            // Without a pool the object is only deactivated.
            if (ObjectPool.Instance != null)
                ObjectPool.Instance.Release(gameObject);
            else
                gameObject.SetActive(false);
        }

        private void ApplyEmission(Color c)
        {
            if (flashRenderers == null) return;
            foreach (var r in flashRenderers)
            {
                if (r == null) continue;
                // Reading the existing block first keeps any other per-renderer properties while
                // emission is overwritten.
                r.GetPropertyBlock(block);
                block.SetColor(EmissionId, c);
                r.SetPropertyBlock(block);
            }
        }
    }
}
