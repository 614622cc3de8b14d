using System;
using Firewall.Core;
using Firewall.RPG;
using UnityEngine;

namespace Firewall.Player
{
    /// <summary>
    /// Процедурная анимация Эмбера — без скелетных клипов. Тело «дышит»;
    /// бег/рывок растягивают тело, хвосты бьются по шуму, глаза моргают,
    /// урон/уровень-ап/смерть/победа — короткие импульсы поверх «дыхания».
    /// </summary>
    public class EmberAnimator : MonoBehaviour
    {
        /// <summary>
        /// Only this transform is scaled, moved and rotated each frame; if left empty in the
        /// inspector, Awake falls back to the object's own transform.
        /// </summary>
        [SerializeField] Transform anim;       // Body — именно он масштабируется «дыханием»
        [SerializeField] Transform armL, armR; // ручонки-огоньки
        [SerializeField] Transform[] tongues;  // хвосты пламени, машут по шуму
        [SerializeField] Transform[] eyes;     // глаза, моргают редко

        [SerializeField] EmberController controller;
        [SerializeField] EmberHealth health;
        [SerializeField] EmberAbilities abilities;
        [SerializeField] ExperienceSystem experience;

        /// <summary>
        /// Rest pose captured in Awake; every frame rebuilds the pose from these values, so offsets
        /// never accumulate.
        /// </summary>
        Vector3 basePos, baseScale;
        Quaternion baseRot, armLRot, armRRot;
        Quaternion[] tongueRot;
        Vector3[] eyeScale;

        float t;          // внутреннее время цикла
        float speed01;    // дошедшее состояние скорости 0..1
        float hitTimer;   // импульс от урона
        float levelTimer = -1f;
        float deathK;     // 0..1 — просадка при смерти
        float blinkK = 0f; // >0 — идёт моргание
        float blinkTimer = 3f;

        bool dead, victory;
        float victoryT;

        void Awake()
        {
            if (anim == null) anim = transform;
            basePos = anim.localPosition;
            baseScale = anim.localScale;
            baseRot = anim.localRotation;
            if (armL != null) armLRot = armL.localRotation;
            if (armR != null) armRRot = armR.localRotation;
            tongueRot = new Quaternion[tongues == null ? 0 : tongues.Length];
            // Each tongue's rest rotation is taken from the inspector, so a null entry in the
            // tongues array fails here.
            for (int i = 0; i < tongueRot.Length; i++) tongueRot[i] = tongues[i].localRotation;
            eyeScale = new Vector3[eyes == null ? 0 : eyes.Length];
            for (int i = 0; i < eyeScale.Length; i++) eyeScale[i] = eyes[i].localScale;
        }

        void OnEnable()
        {
            if (health != null) health.OnDamaged += OnHit;
            if (experience != null) experience.OnLevelUp += OnLevelUp;
            // A re-enable takes back what OnDisable removed; Start covers a manager not yet awake.
            if (GameManager.Instance != null) GameManager.Instance.OnStateChanged += OnState;
        }

        void Start()
        {
            // Removed first, so a manager already awake at OnEnable keeps one subscription.
            if (GameManager.Instance != null)
            {
                GameManager.Instance.OnStateChanged -= OnState;
                GameManager.Instance.OnStateChanged += OnState;
            }
        }

        void OnDisable()
        {
            if (health != null) health.OnDamaged -= OnHit;
            if (experience != null) experience.OnLevelUp -= OnLevelUp;
            if (GameManager.Instance != null) GameManager.Instance.OnStateChanged -= OnState;
        }

        void OnHit(float amount) => hitTimer = 0.25f;
        void OnLevelUp(int level) => levelTimer = 0f;
        void OnState(GameState s)
        {
            if (s == GameState.GameOver) dead = true;
            if (s == GameState.Victory) victory = true;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // Level-up, victory, death and blinking run on unscaled time, so they keep animating
            // while gameplay time is paused or slowed.
            float udt = Time.unscaledDeltaTime;

            t += dt;

            // Нормализованная скорость → живое движение и растяжение.
            float targetSpeed = controller != null ? Mathf.Clamp01(controller.CurrentSpeedNormalized) : 0f;
            // Speed eases at 6 units per second, so going from idle to full speed takes about 0.17
            // s instead of snapping.
            speed01 = Mathf.MoveTowards(speed01, targetSpeed, dt * 6f);
            bool dashing = abilities != null && abilities.IsDashing;

            // Тик дыхания растёт на ходу; на покое — медленный.
            float breathSpeed = Mathf.Lerp(1.6f, 4.5f, speed01);
            // At idle the body breathes 1.6 times per second with amplitude 0.035; at full speed
            // that becomes 4.5 times with amplitude 0.07.
            float breathWave = Mathf.Sin(t * breathSpeed * Mathf.PI * 2f) * Mathf.Lerp(0.035f, 0.07f, speed01);
            float tilt = Mathf.Lerp(0f, 14f, speed01);
            float sway = Mathf.Sin(t * 1.7f) * 3f * (1f - speed01);

            // Дыхание: при ходьбе отклоняем Y-масштаб в вытяжку — форма вытягивается вдоль движения.
            float stretchY = 1f + 0.08f * speed01;
            Vector3 breathScale = new Vector3(1f - 0.05f * speed01, stretchY, 1f - 0.05f * speed01);
            // A dash replaces the run stretch and tilt outright instead of adding to them.
            if (dashing) { tilt = 28f; breathScale = new Vector3(0.8f, 0.85f, 1.55f); }

            // Импульс урона — наклон назад.
            if (hitTimer > 0f) { hitTimer -= dt; tilt -= 18f * (hitTimer / 0.25f); }

            // Развёртывание в весь рост после level-up.
            float levelBoost = 0f, levelSpin = 0f;
            // The arc 4p(1-p)·0.6 peaks at 0.6 when p = 0.5, halfway through the 0.6 s jump, while
            // the body spins once; a levelTimer of -1 means idle.
            if (levelTimer >= 0f) { levelTimer += udt; float p = Mathf.Clamp01(levelTimer / 0.6f); levelBoost = 4f * p * (1f - p) * 0.6f; levelSpin = Mathf.SmoothStep(0f, 360f, p); if (p >= 1f) levelTimer = -1f; }
            // Victory — скачки.
            if (victory) { victoryT += udt; float p = Mathf.Repeat(victoryT, 0.7f) / 0.7f; levelBoost = Mathf.Max(levelBoost, 4f * p * (1f - p) * 0.5f); levelSpin = Mathf.Sin(victoryT * 3f) * 20f; }
            // Смерть — съёживается.
            if (dead && !victory) deathK = Mathf.MoveTowards(deathK, 1f, udt * 1.2f);

            // «Дыхание» поверх устойчивой формы.
            float verticalBoost = levelBoost > 0f ? 1f + levelBoost * 0.15f : 1f;
            // At deathK = 1 the body shrinks to 15% of its base scale and sinks 0.3 units.
            Vector3 bs = Vector3.Scale(baseScale, breathScale) * Mathf.Lerp(1f, 0.15f, deathK);
            bs.y *= verticalBoost;
            anim.localScale = bs;
            anim.localPosition = basePos + new Vector3(0f, breathWave + levelBoost - 0.3f * deathK, 0f);
            anim.localRotation = baseRot * Quaternion.Euler(tilt, levelSpin, sway);

            // Ручки машут в такт дыханию, хвосты пламени — по шуму.
            float armSwing = Mathf.Sin(t * breathSpeed * Mathf.PI * 2f) * Mathf.Lerp(8f, 35f, speed01);
            if (armL != null) armL.localRotation = armLRot * Quaternion.Euler(armSwing, 0f, victory ? -60f : 0f);
            if (armR != null) armR.localRotation = armRRot * Quaternion.Euler(-armSwing, 0f, victory ? 60f : 0f);
            for (int i = 0; i < tongueRot.Length; i++)
            {
                float pX = (Mathf.PerlinNoise(i * 3.1f, t * 2.2f) - 0.5f) * 30f;
                float pZ = (Mathf.PerlinNoise(t * 1.8f, i * 5.3f) - 0.5f) * 30f;
                // Each tongue uses its own noise offset from i, and the tongues lean against the
                // body tilt at 60% of it.
                tongues[i].localRotation = tongueRot[i] * Quaternion.Euler(pX - tilt * 0.6f, 0f, pZ);
            }

            // Моргание раз в несколько секунд, случайно.
            blinkTimer -= udt;
            if (blinkTimer <= 0f)
            {
                // A blink lasts 0.14 s; sin(πk) closes the eyes to 10% height at mid-blink and
                // opens them again.
                blinkK += udt / 0.14f;
                if (blinkK >= 1f) { blinkK = 0f; blinkTimer = UnityEngine.Random.Range(2.5f, 6f); }
            }
            float blinkScale = blinkK > 0f ? Mathf.Lerp(1f, 0.1f, Mathf.Sin(blinkK * Mathf.PI)) : 1f;
            for (int i = 0; i < eyeScale.Length; i++)
                eyes[i].localScale = new Vector3(eyeScale[i].x, eyeScale[i].y * blinkScale, eyeScale[i].z);
        }
    }
}
