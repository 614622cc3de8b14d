/*
 * Drives the pause, defeat and victory overlays from game state changes raised by GameManager.
 * Awake hides all three panels and wires each button to a GameManager action. Start subscribes
 * OnState and assigns CloseSettingsIfOpen as the pause back handler, and OnDestroy undoes both. On
 * Paused the pause panel shows with the resume button focused. On GameOver or Victory a coroutine
 * waits in real time, fills the stats text, fades the panel in and then focuses its first button.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Firewall.Core;
using Firewall.RPG;

namespace Firewall.UI
{
    /// <summary>Overlay: пауза, поражение, победа.</summary>
    public class GameScreensUI : MonoBehaviour
    {
        [SerializeField] private ExperienceSystem experience;
        [SerializeField] private RunRewards rewards;

        [Header("Пауза")]
        [SerializeField] private GameObject pausePanel;
        [SerializeField] private Button resumeButton;
        [SerializeField] private Button pauseRestartButton;
        [SerializeField] private Button pauseMenuButton;
        [SerializeField] private Button pauseSettingsButton;
        [Tooltip("Кнопки паузы — скрываются, пока открыты настройки")]
        [SerializeField] private GameObject pauseButtons;
        [SerializeField] private SettingsPanel settings;

        [Header("Поражение")]
        [SerializeField] private GameObject gameOverPanel;
        [SerializeField] private TMP_Text gameOverSubtitle;
        [SerializeField] private TMP_Text gameOverStats;
        [SerializeField] private Button restartButton;
        [SerializeField] private Button gameOverMenuButton;

        [Header("Победа")]
        [SerializeField] private GameObject victoryPanel;
        [SerializeField] private TMP_Text victoryStats;
        [SerializeField] private Button continueButton;
        [SerializeField] private Button victoryRestartButton;
        /// <summary>
        /// Only the defeat screen uses this delay; victory waits a fixed 0.3 s instead.
        /// </summary>
        [SerializeField] private float endScreenDelay = 1.3f;

        private void Awake()
        {
            // Hides the panels regardless of how they were left in the scene, so only state events
            // reveal them; unassigned panels are skipped.
            foreach (var p in new[] { pausePanel, gameOverPanel, victoryPanel })
                if (p != null) p.SetActive(false);

            Bind(resumeButton, () => GameManager.Instance.Resume());
            Bind(pauseRestartButton, () => GameManager.Instance.Restart());
            Bind(pauseMenuButton, () => GameManager.Instance.GoToMainMenu());
            Bind(restartButton, () => GameManager.Instance.Restart());
            Bind(gameOverMenuButton, () => GameManager.Instance.GoToMainMenu());
            Bind(continueButton, () => GameManager.Instance.GoToMainMenu());
            Bind(victoryRestartButton, () => GameManager.Instance.Restart());
            Bind(pauseSettingsButton, OpenSettings);
        }

        /// <summary>
        /// A null button is skipped, so any button may be left unassigned in the inspector.
        /// </summary>
        private static void Bind(Button b, System.Action a)
        {
            if (b != null) b.onClick.AddListener(new UnityEngine.Events.UnityAction(a));
        }

        private void Start()
        {
            // If no GameManager exists yet at Start, nothing is subscribed and the overlays never
            // react to state changes.
            if (GameManager.Instance == null) return;
            GameManager.Instance.OnStateChanged += OnState;
            GameManager.Instance.PauseBackHandler = CloseSettingsIfOpen;
        }

        private void OnDestroy()
        {
            if (GameManager.Instance == null) return;
            GameManager.Instance.OnStateChanged -= OnState;
            // Clears the handler only if it is still this one, so a handler assigned later by
            // another object is kept.
            if (GameManager.Instance.PauseBackHandler == CloseSettingsIfOpen)
                GameManager.Instance.PauseBackHandler = null;
        }

        private void OpenSettings()
        {
            if (settings == null) return;
            if (pauseButtons != null) pauseButtons.SetActive(false);
            // The callback runs when settings closes: it restores the pause buttons and returns
            // focus to the settings button.
            settings.Open(() =>
            {
                if (pauseButtons != null) pauseButtons.SetActive(true);
                Select(pauseSettingsButton);
            });
        }

        private bool CloseSettingsIfOpen()
        {
            // Returns true only when this call actually closed an open settings panel.
            if (settings == null || !settings.IsOpen) return false;
            settings.Close();
            return true;
        }

        private void OnState(GameState s)
        {
            if (pausePanel != null)
            {
                // Выход из паузы мимо панели (ESC работает и пока настройки открыты)
                if (s != GameState.Paused && settings != null && settings.IsOpen)
                    settings.Close();

                // Any state other than Paused hides the pause panel.
                pausePanel.SetActive(s == GameState.Paused);
                if (s == GameState.Paused)
                {
                    if (pauseButtons != null) pauseButtons.SetActive(true);
                    Select(resumeButton);
                }
            }

            // These checks run even when pausePanel is unassigned, since they sit outside that
            // block.
            if (s == GameState.GameOver) StartCoroutine(ShowEnd(gameOverPanel, restartButton, true));
            if (s == GameState.Victory) StartCoroutine(ShowEnd(victoryPanel, continueButton, false));
        }

        private IEnumerator ShowEnd(GameObject panel, Button first, bool defeat)
        {
            // WaitForSecondsRealtime ignores Time.timeScale, so the delay still elapses if game
            // time is stopped.
            yield return new WaitForSecondsRealtime(defeat ? endScreenDelay : 0.3f);

            var gm = GameManager.Instance;
            var stats = gm.Stats;
            // Fractions are truncated: a RunTime of 125.7 gives t = 125, which formats as "02:05".
            int t = (int)stats.RunTime;
            // The level comes from ExperienceSystem when assigned, otherwise from the run stats.
            string statsLine = Loc.F("stats.format",
                $"{t / 60:00}:{t % 60:00}",
                experience != null ? experience.Level : stats.Level,
                stats.Kills, stats.SparksCollected);

            if (rewards != null) statsLine += "\n\n" + Loc.F("stats.shards", rewards.Earned, MetaProgress.Currency);

            if (defeat)
            {
                if (gameOverSubtitle != null)
                    gameOverSubtitle.text = Loc.T(stats.DeathCause == DeathCause.Damage ? "over.damage" : "over.faded");
                if (gameOverStats != null) gameOverStats.text = statsLine;
            }
            else if (victoryStats != null)
            {
                string unlockLine = "";
                // The unlock line appears only when rewards is assigned and GetDifficulty returns
                // a non-null entry for the unlocked difficulty.
                var newDiff = rewards != null ? gm.GetDifficulty(rewards.UnlockedDifficulty) : null;
                if (newDiff != null)
                    unlockLine = $"\n\n<color=#FFD24A>{Loc.F("win.unlocked", newDiff.DisplayName)}</color>";

                victoryStats.text = Loc.T("win.boss") + "\n\n" + statsLine + unlockLine;
            }

            if (panel != null)
            {
                panel.SetActive(true);
                var cg = panel.GetComponent<CanvasGroup>();
                float a = 0f;
                // Alpha rises by 2.5 per real second, so the fade takes about 0.4 s; without a
                // CanvasGroup the panel just appears.
                while (cg != null && a < 1f)
                {
                    a += Time.unscaledDeltaTime * 2.5f;
                    cg.alpha = a;
                    yield return null;
                }
            }

            // Focus is set after the fade so keyboard or gamepad navigation starts on the panel's
            // first button.
            Select(first);
        }

        private static void Select(Button b)
        {
            // Does nothing when there is no current EventSystem.
            if (b != null && UnityEngine.EventSystems.EventSystem.current != null)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(b.gameObject);
        }
    }
}
