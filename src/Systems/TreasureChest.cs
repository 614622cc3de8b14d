/*
 * A treasure chest that is attacked like an enemy through its EnemyHealth. While closed, its glow
 * pulses and its beam spins. When health reaches zero, Open fires OnAnyOpened once and starts a
 * coroutine. The coroutine swings the lid open on unscaled time, waits vanishDelay, turns the
 * light off and returns the chest to the pool. Setup must be called on each reuse to close the lid
 * and restore the beam and glow.
 */
using System;
using System.Collections;
using Firewall.Enemies;
using Firewall.RPG;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Сундук сокровищ с EnemyHealth. При смерти сообщает OnAnyOpened,
    /// плавно открывает крышку, гаснет и возвращается в пул.
    /// </summary>
    [RequireComponent(typeof(EnemyHealth))]
    public class TreasureChest : MonoBehaviour
    {
        /// <summary>
        /// Raised once per opening, with the chest that opened, before the lid animation starts.
        /// </summary>
        public static event Action<TreasureChest> OnAnyOpened;

        [SerializeField] private Transform lid;
        [SerializeField] private Light glowLight;
        [SerializeField] private Transform beam;

        [SerializeField] private float glowIntensity = 7f;
        [SerializeField, Min(0.05f)] private float openTime = 0.5f;
        [SerializeField, Min(0f)] private float vanishDelay = 2.5f;

        /// <summary>Минимальная редкость улучшения в награде.</summary>
        public Rarity MinRarity { get; private set; } = Rarity.Rare;

        private EnemyHealth health;
        /// <summary>
        /// The lid's closed rotation captured in Awake; Setup and the opening animation both work
        /// from it.
        /// </summary>
        private Quaternion lidClosed;
        private bool opened;

        public bool IsOpened => opened;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => OnAnyOpened = null;

        /// <summary>Повторная инициализация из пула: закрытая крышка, включённые луч и свечение.</summary>
        public void Setup(Rarity minRarity)
        {
            MinRarity = minRarity;
            opened = false;
            // Stopping coroutines cancels an opening sequence left over from the chest's previous
            // use before the lid is reset.
            StopAllCoroutines();
            if (lid != null) lid.localRotation = lidClosed;
            if (beam != null) beam.gameObject.SetActive(true);
            if (glowLight != null) glowLight.enabled = true;
        }

        private void Awake()
        {
            health = GetComponent<EnemyHealth>();
            if (lid != null) lidClosed = lid.localRotation;
            // Opening is driven entirely by the health component's death event; the handler is
            // removed in OnDestroy.
            health.OnDeath += Open;
        }

        private void OnDestroy()
        {
            if (health != null) health.OnDeath -= Open;
        }

        private void Update()
        {
            if (opened) return;

            // The pulse factor swings between 0.5 and 1, so with the default 7 the light varies
            // between 3.5 and 7 roughly every two seconds.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 3.2f);
            if (glowLight != null) glowLight.intensity = glowIntensity * pulse;
            if (beam != null) beam.Rotate(0f, 40f * Time.deltaTime, 0f);
        }

        private void Open()
        {
            // The guard ignores repeated death events until Setup resets opened.
            if (opened) return;
            opened = true;

            if (beam != null) beam.gameObject.SetActive(false);
            OnAnyOpened?.Invoke(this);

            StartCoroutine(OpenRoutine());
        }

        private IEnumerator OpenRoutine()
        {
            float t = 0f;
            while (t < openTime)
            {
                // Unscaled time lets the lid open even while the time scale is zero.
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / openTime);
                // Ease-out: at half the open time k is 0.75, so most of the swing happens early.
                k = 1f - (1f - k) * (1f - k); // плавное замедление к концу

                // The lid swings up to 110 degrees about its local x axis, relative to the closed
                // rotation.
                if (lid != null) lid.localRotation = lidClosed * Quaternion.Euler(-110f * k, 0f, 0f);
                // The glow starts at 1.6 times the base intensity and drops to 0.6 times as the
                // lid opens.
                if (glowLight != null) glowLight.intensity = glowIntensity * (1.6f - k);
                yield return null;
            }

            // Unlike the lid animation, this wait uses scaled time, so it holds while the game's
            // time scale is zero.
            yield return new WaitForSeconds(vanishDelay);

            if (glowLight != null) glowLight.enabled = false;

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
