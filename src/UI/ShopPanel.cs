/*
 * Ability shop screen: currency, the four loadout slots, the ability cards, the chosen difficulty
 * with a hint, and a start button that loads the scene named "Game". While enabled it listens to
 * loadout, currency and language events and redraws through Refresh. Refresh does nothing while
 * the root is hidden, so Open activates the root before calling it. Cards receive the shared
 * catalog in Awake. Close hides the root and runs the callback from Open once.
 */
using Firewall.Core;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Firewall.UI
{
    /// <summary>
    /// Магазин способностей: текущая раскладка, карточки, выбор сложности и старт
    /// забега. При открытии выделяет кнопку старта для управления с клавиатуры или геймпада.
    /// </summary>
    public class ShopPanel : MonoBehaviour
    {
        [SerializeField] private AbilityCatalog catalog;
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text currencyText;
        [SerializeField] private UnityEngine.UI.Image[] loadoutIcons = new UnityEngine.UI.Image[4];
        [SerializeField] private TMP_Text[] loadoutNames = new TMP_Text[4];
        /// <summary>
        /// An empty array by default lets the loops over cards run with nothing assigned.
        /// </summary>
        [SerializeField] private ShopCardUI[] cards = System.Array.Empty<ShopCardUI>();
        [SerializeField] private Button backButton;

        [Header("Сложность и старт")]
        [SerializeField] private DifficultyData[] difficulties = System.Array.Empty<DifficultyData>();
        [SerializeField] private Button difficultyButton;
        [SerializeField] private TMP_Text difficultyLabel;
        [SerializeField] private TMP_Text difficultyHint;
        [SerializeField] private Button startButton;

        private System.Action onClosed;

        public bool IsOpen => root != null && root.activeSelf;

        private void Awake()
        {
            foreach (var c in cards) if (c != null) c.Init(catalog);
            if (backButton != null) backButton.onClick.AddListener(Close);
            if (difficultyButton != null) difficultyButton.onClick.AddListener(NextDifficulty);
            // Старт загружает игровую сцену
            if (startButton != null) startButton.onClick.AddListener(() => SceneManager.LoadScene("Game"));
            // Hidden after wiring, so IsOpen is false and Refresh stays idle until Open.
            if (root != null) root.SetActive(false);
        }

        private void OnEnable()
        {
            Loadout.OnChanged += Refresh;
            MetaProgress.OnCurrencyChanged += OnCurrency;
            Loc.OnChanged += Refresh;
        }

        private void OnDisable()
        {
            Loadout.OnChanged -= Refresh;
            MetaProgress.OnCurrencyChanged -= OnCurrency;
            Loc.OnChanged -= Refresh;
        }

        /// <summary>
        /// The new amount is ignored; the whole panel is redrawn from MetaProgress.
        /// </summary>
        private void OnCurrency(int _) => Refresh();

        /// <param name="closed">вызвать, когда панель закрылась</param>
        public void Open(System.Action closed)
        {
            onClosed = closed;
            // The root must be active first, otherwise the Refresh guard would skip the redraw.
            root.SetActive(true);
            Refresh();
            if (startButton != null && UnityEngine.EventSystems.EventSystem.current != null)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(startButton.gameObject);
        }

        public void Close()
        {
            if (!IsOpen) return;
            root.SetActive(false);
            // Cleared before the call so a callback that reopens the panel keeps its new callback.
            var cb = onClosed; onClosed = null;
            cb?.Invoke();
        }

        private void NextDifficulty()
        {
            // Max(1, …) avoids a modulo by zero when no difficulties are set; the result is then
            // always 0.
            int n = Mathf.Max(1, difficulties.Length);
            int next = (DifficultyManager.SelectedIndex + 1) % n;
            // Example with three difficulties: from 2 it wraps to 0; from 0 it tries 1, and if 1
            // is locked it falls back to 0 instead of looking further.
            if (!DifficultyManager.IsUnlocked(next)) next = 0;
            DifficultyManager.SelectedIndex = next;
            Refresh();
        }

        private void Refresh()
        {
            // Events still arrive while the component is enabled but the panel is closed; they are
            // ignored here.
            if (!IsOpen) return;
            if (currencyText != null) currencyText.text = Loc.F("menu.currency", MetaProgress.Currency);

            // Always four slots; the length checks cover shorter arrays, and an icon keeps its
            // previous sprite when the catalog has no entry.
            for (int i = 0; i < 4; i++)
            {
                var id = Loadout.GetSlot(i);
                var entry = catalog != null ? catalog.Get(id) : null;
                if (i < loadoutIcons.Length && loadoutIcons[i] != null && entry != null)
                    loadoutIcons[i].sprite = entry.icon;
                if (i < loadoutNames.Length && loadoutNames[i] != null)
                    loadoutNames[i].text = AbilityCatalog.Name(id);
            }

            foreach (var c in cards) if (c != null) c.Refresh();

            if (difficulties.Length > 0)
            {
                // Clamped in case the stored index is beyond the array, e.g. 5 with three entries
                // shows entry 2.
                int idx = Mathf.Clamp(DifficultyManager.SelectedIndex, 0, difficulties.Length - 1);
                var d = difficulties[idx];
                if (difficultyLabel != null)
                    difficultyLabel.text = Loc.F("menu.difficulty",
                        "<color=#" + ColorUtility.ToHtmlStringRGB(d.color) + ">" + d.DisplayName + "</color>");
                if (difficultyHint != null)
                {
                    // Своё описание из SO важнее автоподсказки.
                    string custom = d.Summary;
                    if (!string.IsNullOrEmpty(custom))
                    {
                        difficultyHint.text = custom;
                    }
                    else
                    {
                        // The first locked difficulty: with UnlockedIndex 0 and three entries the
                        // hint names entry 1 and, as the one before it, entry 0; with
                        // UnlockedIndex 2, next equals the length and the "all unlocked" text is
                        // used.
                        int next = DifficultyManager.UnlockedIndex + 1;
                        difficultyHint.text = Loc.T("diff.base") + "  ·  " + (next < difficulties.Length
                            ? Loc.F("menu.difficultyLocked", difficulties[next].DisplayName, difficulties[next - 1].DisplayName)
                            : Loc.T("menu.difficultyAll"));
                    }
                }
            }
        }
    }
}
