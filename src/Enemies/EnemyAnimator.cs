/*
 * Drives an enemy's Animator from gameplay calls through cached parameter hashes: speed as a
 * float, attack and hit as triggers, and death as a bool plus a trigger. A dead flag is set once
 * by PlayDeath and cleared only by ResetState. While it is set, speed, attack and hit calls are
 * ignored, and hits are also throttled by a cooldown.
 */
using UnityEngine;

namespace Firewall.Enemies
{
    /// <summary>
    /// Мост EnemyController → Animator контроллер врага. Параметры: Speed, Attack, Hit, Die, Dead.
    /// Лишние вызовы глушатся (хит не чаще заданного интервала, смерть только один раз).
    /// </summary>
    public class EnemyAnimator : MonoBehaviour
    {
        [SerializeField] private Animator animator;

        [Tooltip("Минимальный интервал между анимациями получения урона, с")]
        [SerializeField] private float hitAnimCooldown = 0.45f;

        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int AttackId = Animator.StringToHash("Attack");
        private static readonly int HitId = Animator.StringToHash("Hit");
        private static readonly int DieId = Animator.StringToHash("Die");
        private static readonly int DeadId = Animator.StringToHash("Dead");

        private bool dead;
        /// <summary>
        /// Starts ten seconds in the past, so the first PlayHit passes the cooldown check even at
        /// Time.time 0.
        /// </summary>
        private float lastHit = -10f;

        public Animator Animator => animator;

        private void Awake()
        {
            if (animator == null)
                animator = GetComponentInChildren<Animator>();
        }

        public void ResetState()
        {
            dead = false;

            if (animator == null)
                return;

            // Rebind returns the Animator to its defaults, and Update(0f) applies them at once.
            // Dead is then cleared, and layer 0 jumps to a random normalized time, so enemies
            // reset together start out of phase.
            animator.Rebind();
            animator.Update(0f);
            animator.SetBool(DeadId, false);
            animator.Play(0, 0, Random.value);
        }

        public void SetMoveSpeed(float speed)
        {
            if (animator != null && !dead)
                animator.SetFloat(SpeedId, speed);
        }

        public void PlayAttack()
        {
            if (animator != null && !dead)
                animator.SetTrigger(AttackId);
        }

        public void PlayHit()
        {
            // With the default 0.45 s cooldown, a hit at 3.0 s triggers, one at 3.3 s is dropped,
            // and one at 3.5 s triggers.
            if (animator == null || dead || Time.time - lastHit < hitAnimCooldown)
                return;

            lastHit = Time.time;
            animator.SetTrigger(HitId);
        }

        public void PlayDeath()
        {
            if (animator == null || dead)
                return;

            dead = true;
            animator.SetBool(DeadId, true);
            animator.SetTrigger(DieId);
        }

        public void SetSpeedMultiplier(float mult)
        {
            // This is not gated by the dead flag, so it also changes playback speed during and
            // after the death animation.
            if (animator != null)
                animator.speed = mult;
        }
    }
}
