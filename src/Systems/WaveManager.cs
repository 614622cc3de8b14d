/*
 * Each frame of play, it fires the boss warning, the boss spawn and the enrage once apiece, as run
 * time passes each threshold in WaveData. After enrage, it drains the player's light every frame.
 * Until the boss appears, it finds the segment that covers the current run time. On a segment
 * change it clears the spawn credits and runs that segment's opening swarm and ring. Every spawn
 * entry then earns fractional credits, and each full group's worth is spent on that many enemies.
 * Difficulty multipliers scale counts, spawn rate, elite chance and enemy health, damage and
 * speed.
 */
using UnityEngine;
using Firewall.Core;
using Firewall.Enemies;
using Firewall.Boss;

namespace Firewall.Systems
{
    /// <summary>
    /// Дирижёр забега: проходит по сегментам WaveData, набирает набег врагов и спавнит их.
    /// Открытия сегментов дают рои вокруг игрока и кольца.
    /// По таймеру — предупреждение, появление босса, ожесточение.
    /// </summary>
    public class WaveManager : MonoBehaviour
    {
        [SerializeField] private WaveData waveData;
        [SerializeField] private EnemySpawner spawner;
        [SerializeField] private BossController boss;
        [Tooltip("События карты: во время волны тьмы спавн чаще")]
        [SerializeField] private MapEvents mapEvents;

        // Кредиты спавна активного сегмента (до 16 записей).
        private readonly float[] credits = new float[16];
        /// <summary>
        /// -1 means "no segment", so entering the first segment counts as a change and triggers its
        /// opening.
        /// </summary>
        private int currentSegment = -1;
        /// <summary>
        /// Latches that make each boss timeline event fire only once.
        /// </summary>
        private bool warned;
        private bool bossSpawned;
        private bool enraged;

        public event System.Action OnBossWarning;
        public event System.Action OnBossTime;
        public event System.Action OnEnrage;

        public WaveData Data => waveData;
        public bool BossSpawned => bossSpawned;

        /// <summary>
        /// Clamped at zero once the spawn time has passed: with bossSpawnTime 600 and RunTime 540
        /// this returns 60, and it returns 0 when data or the GameManager is missing.
        /// </summary>
        public float TimeToBoss
        {
            get
            {
                if (waveData == null || GameManager.Instance == null) return 0f;
                return Mathf.Max(0f, waveData.bossSpawnTime - GameManager.Instance.RunTime);
            }
        }

        /// <summary>
        /// A maxAlive of 200 with a difficulty factor of 1.5 caps living enemies at 300.
        /// </summary>
        private void Start()
        {
            // Потолок живых с учётом сложности.
            if (spawner != null && waveData != null)
                spawner.MaxAlive = Mathf.RoundToInt(waveData.maxAlive * DifficultyManager.MaxAlive);
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            // Everything below, including boss timing, pauses outside active play.
            if (gm == null || !gm.IsPlaying || waveData == null || spawner == null) return;

            float t = gm.RunTime;
            float dt = Time.deltaTime;

            // Предупреждение о боссе
            if (!warned && t >= waveData.bossWarningTime)
            {
                warned = true;
                OnBossWarning?.Invoke();
            }

            // Босс
            if (!bossSpawned && t >= waveData.bossSpawnTime)
            {
                bossSpawned = true;
                if (boss != null) boss.Spawn();
                OnBossTime?.Invoke();
            }

            // Enrage requires the boss to have spawned, so an enrageTime at or before
            // bossSpawnTime enrages in the same frame as the spawn.
            if (bossSpawned && !enraged && t >= waveData.enrageTime)
            {
                enraged = true;
                if (boss != null) boss.Enrage();
                OnEnrage?.Invoke();
            }

            // Ожесточение: постоянный отбор светлячка
            if (enraged && !gm.RunFinishing && gm.PlayerLight != null)
                gm.PlayerLight.Spend(waveData.enrageLightDrainPerSecond * dt);

            // После появления босса обычные сегменты не спавнятся
            if (bossSpawned) return;

            // Найти текущий сегмент
            int seg = FindSegment(t);

            // Сменился сегмент — открытие и сброс набега
            if (seg != currentSegment)
            {
                // Leftover credits are cleared so they do not carry into the next segment; the
                // opening runs whenever the index changes to a valid segment.
                currentSegment = seg;
                System.Array.Clear(credits, 0, credits.Length);
                if (seg >= 0) OnSegmentStart(waveData.segments[seg]);
            }

            // Times between segments spawn nothing.
            if (seg < 0) return;

            var segment = waveData.segments[seg];
            // The enemy multipliers are computed once per frame and shared by all entries.
            float hpMul = waveData.HealthMultiplier(t) * DifficultyManager.EnemyHealth;
            float dmgMul = waveData.DamageMultiplier(t) * DifficultyManager.EnemyDamage;
            float spdMul = waveData.SpeedMultiplier(t) * DifficultyManager.EnemySpeed;

            // Entries past the sixteenth have no credit slot and are skipped.
            for (int i = 0; i < segment.spawns.Count && i < credits.Length; i++)
            {
                var entry = segment.spawns[i];
                if (entry.enemy == null) continue;

                // At 30 per minute with every multiplier at 1, the entry earns 0.5 credits per
                // second; with a groupSize of 3 that is one group every 6 seconds, or every 3
                // seconds while a map event doubles the rate.
                credits[i] += entry.perMinute / 60f * dt * waveData.spawnMultiplier * DifficultyManager.Spawn * (mapEvents != null ? mapEvents.SpawnMultiplier : 1f);

                // Группами: каждые groupSize накопленных — одна группа.
                while (credits[i] >= entry.groupSize)
                {
                    // A group's credits are spent up front, so group members cut off by the spawn
                    // cap are dropped rather than carried over.
                    credits[i] -= entry.groupSize;
                    for (int g = 0; g < entry.groupSize; g++)
                    {
                        if (!spawner.CanSpawn) break;
                        // Rolled per enemy: an eliteChance of 0.05 plus a bonus of 0.1 makes each
                        // one elite 15% of the time.
                        bool elite = Random.value < (segment.eliteChance + DifficultyManager.EliteBonus);
                        spawner.Spawn(entry.enemy, hpMul, spdMul, dmgMul, elite);
                    }
                }
            }
        }

        /// <summary>
        /// Segments cover a half-open span [startTime, endTime); the first match in list order
        /// wins, and -1 means none.
        /// </summary>
        private int FindSegment(float t)
        {
            for (int i = 0; i < waveData.segments.Count; i++)
            {
                var s = waveData.segments[i];
                if (t >= s.startTime && t < s.endTime) return i;
            }
            return -1;
        }

        /// <summary>Открытие сегмента: рой вокруг игрока и кольцо.</summary>
        private void OnSegmentStart(WaveData.Segment s)
        {
            // Only reached from Update, after the GameManager has been checked for null.
            var gm = GameManager.Instance;
            float t = gm.RunTime;

            // Открытие: один крупный рой.
            int openCount = Mathf.RoundToInt(s.openingCount * DifficultyManager.Spawn);
            // The count is scaled by difficulty, so 20 at a factor of 1.25 gives 25, and it stops
            // early at the spawn cap.
            if (openCount > 0 && s.openingEnemy != null)
            {
                for (int i = 0; i < openCount; i++)
                {
                    if (!spawner.CanSpawn) break;
                    Vector3 p = spawner.GetSpawnPoint(gm.Player.position, s.openingRadius * Random.Range(0.9f, 1.15f));
                    spawner.SpawnAt(s.openingEnemy, p,
                        waveData.HealthMultiplier(t) * DifficultyManager.EnemyHealth,
                        waveData.SpeedMultiplier(t) * DifficultyManager.EnemySpeed,
                        waveData.DamageMultiplier(t) * DifficultyManager.EnemyDamage);
                }
            }

            // Кольцо вокруг игрока
            int ringCount = Mathf.RoundToInt(s.ringCount * DifficultyManager.Spawn);
            // Members are spaced evenly in the XZ plane at 80% of the normal spawn radius,
            // starting on the +X axis.
            if (ringCount > 0 && s.ringEnemy != null)
            {
                Vector3 center = gm.Player.position;
                float radius = spawner.SpawnRadius * 0.8f; // кольцо чуть ближе обычного спавна

                for (int i = 0; i < ringCount; i++)
                {
                    // With a ringCount of 8, the angles step by a quarter of π, which is 45
                    // degrees.
                    float angle = i / (float)ringCount * Mathf.PI * 2f;
                    Vector3 p = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    spawner.SpawnAt(s.ringEnemy, p,
                        waveData.HealthMultiplier(t) * DifficultyManager.EnemyHealth,
                        waveData.SpeedMultiplier(t) * DifficultyManager.EnemySpeed,
                        waveData.DamageMultiplier(t) * DifficultyManager.EnemyDamage);
                }
            }
        }
    }
}
