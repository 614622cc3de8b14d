/*
 * Drives timed map events from WaveData each frame of a run: it spawns chest enemies as their
 * times pass and switches a darkness state on and off by time windows. Darkness is exposed through
 * instance properties, the static IsDark flag, events on each transition, a spawn multiplier, a
 * fading volume weight and a drain on the player's light down to a floor.
 */
using Firewall.Core;
using Firewall.Enemies;
using UnityEngine;
using UnityEngine.Rendering;

namespace Firewall.Systems
{
    /// <summary>
    /// События карты по таймингам WaveData: сундук (враг-сундук на арене) и «Тьма» —
    /// глобальное затемнение (Volume-вес 0→1, множитель спавна, тяжёлый дренаж факела).
    /// </summary>
    public class MapEvents : MonoBehaviour
    {
        [SerializeField] private WaveData waveData;
        [SerializeField] private EnemySpawner spawner;
        [SerializeField] private EnemyData chestData;
        [Tooltip("Глобальный Volume с затемнением (вес 0 → 1 во время волны)")]
        [SerializeField] private Volume darknessVolume;
        [SerializeField] [Min(0.1f)] private float volumeFadeTime = 2f;

        public event System.Action<TreasureChest> OnChestSpawned;
        public event System.Action OnDarknessStarted;
        public event System.Action OnDarknessEnded;

        public TreasureChest ActiveChest { get; private set; }
        public bool DarknessActive { get; private set; }
        public float DarknessRemaining { get; private set; }
        /// <summary>
        /// Static so other components can read it without a reference; it is reset on subsystem
        /// registration and when this component is destroyed, so a true value does not outlive the
        /// scene.
        /// </summary>
        public static bool IsDark { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => IsDark = false;

        private void OnDestroy() => IsDark = false;

        public float SpawnMultiplier => DarknessActive && waveData != null ? waveData.darknessSpawnMultiplier : 1f;

        /// <summary>
        /// Index of the next chest entry not yet spawned; it only moves forward.
        /// </summary>
        private int nextChest;

        private void Start()
        {
            if (darknessVolume != null) darknessVolume.weight = 0f;
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || waveData == null) return;

            // Unscaled time keeps the fade running while the game is paused; with volumeFadeTime
            // 2, a full fade takes 2 s.
            if (darknessVolume != null)
                darknessVolume.weight = Mathf.MoveTowards(darknessVolume.weight,
                    DarknessActive ? 1f : 0f, Time.unscaledDeltaTime / volumeFadeTime);

            // A chest that was deactivated or opened is no longer reported as active.
            if (ActiveChest != null && (!ActiveChest.gameObject.activeInHierarchy || ActiveChest.IsOpened))
                ActiveChest = null;

            if (!gm.IsPlaying || gm.RunFinishing) return;
            float t = gm.RunTime;

            // сундуки-события
            while (nextChest < waveData.chests.Count && t >= waveData.chests[nextChest].time)
            {
                // The loop spawns every entry already due, so several can fire in one frame;
                // entries must be in time order, because one later in the list waits for all the
                // entries before it.
                SpawnChest(waveData.chests[nextChest], t);
                nextChest++;
            }

            // окна Тьмы
            bool dark = false;
            float remaining = 0f;
            // The first window containing t wins: start 300, duration 40 and t 310 give darkness
            // with 30 s remaining.
            foreach (float start in waveData.darknessWaves)
            {
                if (t >= start && t < start + waveData.darknessDuration)
                {
                    dark = true;
                    remaining = start + waveData.darknessDuration - t;
                    break;
                }
            }
            DarknessRemaining = remaining;

            // Events and the static flag change only on transitions, not every frame.
            if (dark != DarknessActive)
            {
                DarknessActive = dark;
                IsDark = dark;
                if (dark)
                {
                    // с началом Тьмы источники света гаснут
                    Pickup.ExtinguishLight();
                    OnDarknessStarted?.Invoke();
                }
                else OnDarknessEnded?.Invoke();
            }

            // дренаж факела во Тьме — тяжёлый, до нижнего порога; у жаровни не действует
            if (DarknessActive && gm.Player != null && gm.PlayerLight != null && !Brazier.AnyCovers(gm.Player.position))
            {
                // The floor is Max·darknessLightFloor and each drain is capped at Current − floor:
                // Max 100, fraction 0.3 and Current 30.05 leave a drain of 0.05, and at or under
                // 30 nothing is spent. Scaled deltaTime halts the drain while time is frozen.
                var light = gm.PlayerLight;
                float floor = light.Max * waveData.darknessLightFloor;
                float drain = Mathf.Min(waveData.darknessDrainPerSecond * Time.deltaTime, light.Current - floor);
                if (drain > 0f) light.Spend(drain);
            }
        }

        private void SpawnChest(WaveData.ChestEvent ev, float t)
        {
            if (spawner == null || chestData == null) return;
            var gm = GameManager.Instance;
            var pos = spawner.GetSpawnPoint(gm.Player.position, waveData.chestDistance);
            pos.y = 0f;
            // Health is chestHealth relative to the chest data's own maxHealth (at least 1), then
            // scaled by the wave's time multiplier and difficulty: 200 over 50 gives 4 before
            // scaling.
            float hp = waveData.chestHealth / Mathf.Max(1f, chestData.maxHealth) * waveData.HealthMultiplier(t)
                       * Core.DifficultyManager.EnemyHealth;
            var ctrl = spawner.SpawnAt(chestData, pos, hp, 1f, 1f, false);
            if (ctrl == null) return;
            var chest = ctrl.GetComponent<TreasureChest>();
            if (chest == null) return;
            // Only a spawned enemy carrying a TreasureChest becomes the active chest and raises
            // OnChestSpawned.
            chest.Setup(ev.minRarity);
            ActiveChest = chest;
            OnChestSpawned?.Invoke(chest);
        }
    }
}
