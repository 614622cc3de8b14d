using System;
using Firewall.Enemies;
using Firewall.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Firewall.Core
{
    /// <summary>
    /// Забег: состояние игры, время, статистика, сложность и ссылки на Ember.
    /// Один на игровую сцену; RunRewards стоит на том же объекте.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class GameManager : MonoBehaviour
    {
        [SerializeField] private Transform player;
        [SerializeField] private DifficultyData[] difficulties = Array.Empty<DifficultyData>();
        [Tooltip("Та же полуширина арены, что у EmberController, LightSourceSpawner и InstancedFoliage")]
        [SerializeField] private Vector2 arenaHalfSize = new Vector2(63f, 63f);

        public static GameManager Instance { get; private set; }

        public event Action<GameState> OnStateChanged;

        /// <summary>
        /// Asked first on a back press while paused; returns true when it consumed the press.
        /// </summary>
        public Func<bool> PauseBackHandler { get; set; }

        public GameState CurrentState { get; private set; }
        public bool IsPlaying => CurrentState == GameState.Playing;
        public RunStats Stats { get; } = new RunStats();
        /// <summary>Seconds of play since the run began; frozen while paused or choosing.</summary>
        public float RunTime => Stats.RunTime;
        /// <summary>Set when the boss dies: the death sequence runs before Victory.</summary>
        public bool RunFinishing { get; private set; }
        public Transform Player => player;
        public EmberLight PlayerLight { get; private set; }
        public EmberHealth PlayerHealth { get; private set; }
        public Vector2 ArenaHalfSize => arenaHalfSize;
        public int DifficultyIndex { get; private set; }
        public int DifficultyCount => difficulties.Length;

        private void Awake()
        {
            Instance = this;
            Stats.Reset();
            if (player != null)
            {
                PlayerLight = player.GetComponent<EmberLight>();
                PlayerHealth = player.GetComponent<EmberHealth>();
            }
            // Applied before any Start reads the multipliers; the stored choice may be outside
            // this scene's array.
            DifficultyIndex = Mathf.Clamp(DifficultyManager.SelectedIndex, 0, Mathf.Max(0, difficulties.Length - 1));
            DifficultyManager.Current = GetDifficulty(DifficultyIndex);
            SetState(GameState.Playing);
        }

        private void OnEnable() => EnemyHealth.OnAnyEnemyDied += HandleEnemyDied;
        private void OnDisable() => EnemyHealth.OnAnyEnemyDied -= HandleEnemyDied;

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void HandleEnemyDied(EnemyController enemy, Vector3 _)
        {
            // A chest (tier 0 or lower) is no kill; after the run ends, burning ground no longer
            // credits kills, so the shards shown match the deposit.
            if (!IsPlaying || (enemy != null && enemy.Data != null && enemy.Data.tier <= 0)) return;
            Stats.AddKill();
        }

        private void Update()
        {
            bool back = (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
                        (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame);
            if (back)
            {
                if (CurrentState == GameState.Playing) SetState(GameState.Paused);
                else if (CurrentState == GameState.Paused && (PauseBackHandler == null || !PauseBackHandler())) Resume();
            }
            if (IsPlaying) Stats.RunTime += Time.deltaTime;
        }

        public void SetState(GameState state)
        {
            if (state == CurrentState) return;
            CurrentState = state;
            // Pause and the upgrade choice stop scaled time; the end states leave it as it is.
            if (state == GameState.Playing) Time.timeScale = 1f;
            else if (state == GameState.Paused || state == GameState.LevelUp) Time.timeScale = 0f;
            OnStateChanged?.Invoke(state);
        }

        public void BeginFinish() => RunFinishing = true;

        public DifficultyData GetDifficulty(int index) =>
            index >= 0 && index < difficulties.Length ? difficulties[index] : null;

        public void Resume()
        {
            if (CurrentState == GameState.Paused) SetState(GameState.Playing);
        }

        public void Restart() => SceneManager.LoadScene("Game");

        public void GoToMainMenu() => SceneManager.LoadScene("MainMenu");
    }
}
