/*
 * Holds RunRewards, which turns a run's kills into shards and deposits them once into
 * MetaProgress, and RunStats, the plain counters for the current run. RunRewards finds the
 * GameManager and its Stats, subscribes to state changes in Start, registers a difficulty win on
 * Victory, and deposits on GameOver, Victory or destruction, whichever comes first.
 */
using System;
using UnityEngine;

namespace Firewall.Core
{
    public class RunRewards : MonoBehaviour
    {
        [SerializeField, Min(0)] private int shardsPerKill = 1;

        private bool deposited;
        private float shardMultiplier = 1f;
        private GameManager gm;
        private RunStats stats;

        /// <summary>
        /// Stays -1 unless a Victory registers a win.
        /// </summary>
        public int UnlockedDifficulty { get; private set; } = -1;

        /// <summary>
        /// Kills times shards per kill times the difficulty multiplier, rounded: 12 kills at 1
        /// shard with a 1.5 multiplier earn 18.
        /// </summary>
        public int Earned => stats == null ? 0 : Mathf.RoundToInt(stats.Kills * shardsPerKill * shardMultiplier);

        private void Awake()
        {
            gm = GetComponent<GameManager>();
            if (gm != null) stats = gm.Stats;
        }

        private void Start()
        {
            if (gm == null) gm = GameManager.Instance;
            if (gm != null) stats = gm.Stats;
            if (gm != null) gm.OnStateChanged += OnState;
            // The multiplier is read once here, so later difficulty changes do not affect this
            // run's earnings.
            shardMultiplier = DifficultyManager.Shards;
        }

        private void OnState(GameState s)
        {
            if (s == GameState.Victory && gm != null)
                UnlockedDifficulty = DifficultyManager.RegisterWin(gm.DifficultyIndex, gm.DifficultyCount);
            if (s == GameState.GameOver || s == GameState.Victory) Deposit();
        }

        private void OnDestroy()
        {
            if (gm != null) gm.OnStateChanged -= OnState;
            Deposit();
        }

        private void Deposit()
        {
            // Game end and OnDestroy both call Deposit, and this flag keeps the shards from being
            // added twice.
            if (deposited) return;
            deposited = true;
            MetaProgress.Add(Earned);
        }
    }

    public class RunStats
    {
        public event Action<int> OnKillsChanged;

        public int Kills { get; private set; }
        public float RunTime { get; internal set; }
        public int Level { get; set; } = 1;
        public int SparksCollected { get; private set; }
        public DeathCause DeathCause { get; set; }

        public void AddKill()
        {
            Kills++;
            OnKillsChanged?.Invoke(Kills);
        }

        public void AddSpark() => SparksCollected++;

        public void Reset()
        {
            Kills = 0;
            RunTime = 0f;
            Level = 1;
            SparksCollected = 0;
            DeathCause = DeathCause.None;
            // Reset raises the event with zero so listeners show the cleared count.
            OnKillsChanged?.Invoke(Kills);
        }
    }
}
