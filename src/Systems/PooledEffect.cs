/*
 * A pooled particle effect with a fixed lifetime. On spawn it restarts its particle systems from
 * empty; Update counts the lifetime down and hands the object back to the pool. On despawn it
 * stops emitting and clears the systems, so a reused effect never shows leftover particles.
 */
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Эффект из пула: ParticleSystem(ы) стартуют при взятии и через lifetime возвращаются.
    /// </summary>
    public class PooledEffect : MonoBehaviour, IPoolable
    {
        [SerializeField, Min(0.05f)]
        private float lifetime = 0.6f;

        [SerializeField]
        private bool useUnscaledTime;

        private ParticleSystem[] systems;
        private float timer;

        private void Awake()
        {
            systems = GetComponentsInChildren<ParticleSystem>(true);
        }

        public void OnSpawned()
        {
            timer = lifetime;

            if (systems == null)
            {
                // Fills the cache if Awake has not done so yet.
                systems = GetComponentsInChildren<ParticleSystem>(true);
            }

            int count = systems.Length;
            for (int i = 0; i < count; i++)
            {
                // Clearing before Play restarts a reused effect from an empty state, including its
                // children.
                systems[i].Clear(true);
                systems[i].Play(true);
            }
        }

        public void OnDespawned()
        {
            int count = systems != null ? systems.Length : 0;
            for (int i = 0; i < count; i++)
            {
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        private void Update()
        {
            // Unscaled time keeps the countdown going while the time scale is zero.
            timer -= useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;

            if (timer > 0f)
            {
                return;
            }

            // Without a pool the effect is only deactivated, and it stays inactive until something
            // enables it again.
            if (ObjectPool.Instance != null)
            {
                ObjectPool.Instance.Release(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
