/*
 * Plays sounds for gameplay events. It listens to static events raised by enemies, bosses, chests
 * and braziers, and to instance events from WaveManager, MapEvents, the GameManager and the boss
 * that has spawned. Each handler reads AudioManager.Instance when it runs and does nothing while
 * no manager exists. The phase subscription follows the current boss: it is taken on spawn, moved
 * if another boss spawns, dropped on defeat, and released or restored when the component is
 * disabled or enabled.
 */
using UnityEngine;
using Firewall.Core;
using Firewall.Boss;
using Firewall.Enemies;

namespace Firewall.Systems
{
    public class WorldAudio : MonoBehaviour
    {
        [SerializeField] private WaveManager waves;
        [SerializeField] private MapEvents mapEvents;

        /// <summary>
        /// The boss whose phase changes are heard; it is null before a spawn and after a defeat.
        /// </summary>
        private BossController boss;

        private static AudioManager Audio => AudioManager.Instance;

        private void OnEnable()
        {
            // Static events outlive this component, so every handler added here must be removed in
            // OnDisable, or the handlers keep running on a destroyed object.
            Firewall.Enemies.EnemyHealth.OnAnyEnemyDamaged += OnEnemyDamaged;
            Firewall.Enemies.EnemyHealth.OnAnyEnemyDied += OnEnemyDied;
            Firewall.Boss.BossController.OnBossSpawned += OnBossSpawned;
            Firewall.Boss.BossController.OnBossDefeated += OnBossDefeated;
            // With no WaveManager assigned, the boss warning stays silent.
            if (waves != null) waves.OnBossWarning += OnBossWarning;
            TreasureChest.OnAnyOpened += OnChestOpened;
            Brazier.OnAnyLit += OnBrazierLit;
            // A re-enable takes back what OnDisable removed; Start covers a manager not yet awake.
            if (boss != null) boss.OnPhaseChanged += OnBossPhase;
            if (GameManager.Instance != null) GameManager.Instance.OnStateChanged += OnState;
            if (mapEvents != null)
            {
                mapEvents.OnChestSpawned += OnChestSpawned;
                mapEvents.OnDarknessStarted += OnDarknessStarted;
                mapEvents.OnDarknessEnded += OnDarknessEnded;
            }
        }

        /// <summary>
        /// Spawn and darkness cues use Play without a position, while chest-open and brazier cues
        /// use PlayAt at the object's transform.
        /// </summary>
        private void OnChestSpawned(TreasureChest c) { if (Audio != null) Audio.Play(SoundId.ChestSpawn); }
        private void OnChestOpened(TreasureChest c) { if (Audio != null) Audio.PlayAt(SoundId.ChestOpen, c.transform.position); }
        private void OnBrazierLit(Brazier b) { if (Audio != null) Audio.PlayAt(SoundId.BrazierIgnite, b.transform.position); }
        private void OnDarknessStarted() { if (Audio != null) Audio.Play(SoundId.DarknessStart); }
        private void OnDarknessEnded() { if (Audio != null) Audio.Play(SoundId.DarknessEnd); }

        private void OnDisable()
        {
            Firewall.Enemies.EnemyHealth.OnAnyEnemyDamaged -= OnEnemyDamaged;
            Firewall.Enemies.EnemyHealth.OnAnyEnemyDied -= OnEnemyDied;
            Firewall.Boss.BossController.OnBossSpawned -= OnBossSpawned;
            Firewall.Boss.BossController.OnBossDefeated -= OnBossDefeated;
            if (waves != null) waves.OnBossWarning -= OnBossWarning;
            TreasureChest.OnAnyOpened -= OnChestOpened;
            Brazier.OnAnyLit -= OnBrazierLit;
            if (mapEvents != null)
            {
                mapEvents.OnChestSpawned -= OnChestSpawned;
                mapEvents.OnDarknessStarted -= OnDarknessStarted;
                mapEvents.OnDarknessEnded -= OnDarknessEnded;
            }
            // The boss subscription is made at spawn time, so it is released by hand when
            // disabled and taken back on enable.
            if (boss != null) boss.OnPhaseChanged -= OnBossPhase;
            if (GameManager.Instance != null) GameManager.Instance.OnStateChanged -= OnState;
        }

        private void Start()
        {
            // Subscribed in Start too, so the manager's Instance is more likely set up; removed
            // first, so a manager already awake at OnEnable keeps one subscription.
            if (GameManager.Instance != null)
            {
                GameManager.Instance.OnStateChanged -= OnState;
                GameManager.Instance.OnStateChanged += OnState;
            }
        }

        private void OnEnemyDamaged(EnemyHealth h, float amount)
        {
            // Hits of zero or negative damage make no sound.
            if (Audio == null || h == null || amount <= 0f) return;
            Audio.PlayAt(SoundId.EnemyHit, h.transform.position);
        }

        private void OnEnemyDied(EnemyController e, Vector3 pos)
        {
            if (Audio == null || e == null) return;
            // Deaths of tier 0 or lower, or 99 or higher, are silent; enemies with no Data still
            // play a death sound, and elites get their own sound.
            if (e.Data != null && (e.Data.tier <= 0 || e.Data.tier >= 99)) return;
            Audio.PlayAt(e.IsElite ? SoundId.EliteDeath : SoundId.EnemyDeath, pos);
        }

        private void OnBossWarning()
        {
            if (Audio != null) Audio.Play(SoundId.BossWarning);
        }

        private void OnBossSpawned(BossController b)
        {
            // Drops the previous boss's subscription first, so only one boss's phase events are
            // heard; b must be non-null.
            if (boss != null) boss.OnPhaseChanged -= OnBossPhase;
            boss = b;
            b.OnPhaseChanged += OnBossPhase;
            if (Audio != null) Audio.Play(SoundId.BossSpawn);
        }

        private void OnBossPhase(BossController.Phase phase)
        {
            // Awakening is the starting phase and gets no sound of its own; later phases play
            // BossPhase.
            if (Audio == null || phase == BossController.Phase.Awakening) return;
            Audio.Play(SoundId.BossPhase);
        }

        private void OnBossDefeated(BossController b)
        {
            // Unsubscribes from the tracked boss field rather than from b.
            if (boss != null) boss.OnPhaseChanged -= OnBossPhase;
            boss = null;
            if (Audio != null) Audio.Play(SoundId.BossDeath);
        }

        /// <summary>
        /// Only GameOver and Victory have sounds; every other state change is silent.
        /// </summary>
        private void OnState(GameState s)
        {
            if (Audio == null) return;
            if (s == GameState.GameOver) Audio.Play(SoundId.GameOver);
            else if (s == GameState.Victory) Audio.Play(SoundId.Victory);
        }
    }
}
