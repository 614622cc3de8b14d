/*
 * Pause-menu settings panel for three volume levels and the language, with pages switched by tab
 * buttons. Open copies the stored volumes into the sliders without firing their listeners,
 * refreshes the labels, shows the root, reapplies the last tab and selects a first control for
 * keyboard or gamepad. Moving a slider writes straight into GameSettings and redraws the percent
 * labels. Within this panel, settings are saved only in Close, which then runs and clears the
 * callback given to Open. While the component is enabled, a language change also redraws the
 * labels.
 */
using Firewall.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Firewall.UI
{
    /// <summary>
    /// Панель настроек из паузы: громкость, язык и вкладки. При открытии выделяет
    /// первую кнопку, чтобы панелью можно было управлять с клавиатуры или геймпада.
    /// </summary>
    public class SettingsPanel : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private Slider masterSlider;
        [SerializeField] private Slider musicSlider;
        [SerializeField] private Slider sfxSlider;
        [SerializeField] private TMP_Text masterValue;
        [SerializeField] private TMP_Text musicValue;
        [SerializeField] private TMP_Text sfxValue;
        [SerializeField] private Button languageButton;
        [SerializeField] private TMP_Text languageValue;
        [SerializeField] private Button backButton;

        // Вкладки: 0 — звуки, 1 — язык, 2 — управление
        [Header("Вкладки: Звуки, Язык, Управление")]
        [SerializeField] private Button[] tabButtons = new Button[3];
        [SerializeField] private GameObject[] tabPages = new GameObject[3];
        /// <summary>
        /// Index of the last tab shown, 0 at first; it survives closing, so reopening returns to
        /// the same page.
        /// </summary>
        private int tab;

        private System.Action onClosed;

        public bool IsOpen => root != null && root.activeSelf;

        private void Awake()
        {
            if (root != null) root.SetActive(false);
            // Each lambda writes the slider value into the matching GameSettings property; Bind
            // adds the label refresh around it.
            Bind(masterSlider, v => GameSettings.MasterVolume = v);
            Bind(musicSlider, v => GameSettings.MusicVolume = v);
            Bind(sfxSlider, v => GameSettings.SfxVolume = v);
            if (languageButton != null)
                languageButton.onClick.AddListener(ToggleLanguage);
            if (backButton != null)
                backButton.onClick.AddListener(Close);
            for (int i = 0; i < tabButtons.Length; i++)
            {
                // A copy of the loop variable is needed because the for variable is shared:
                // capturing i would make every tab button open tab 3.
                int k = i;
                if (tabButtons[i] != null) tabButtons[i].onClick.AddListener(() => ShowTab(k));
            }
        }

        /// <summary>
        /// Shows only page k and tints its button orange while the others go dark; a k with no page
        /// hides every page.
        /// </summary>
        private void ShowTab(int k)
        {
            tab = k;
            for (int i = 0; i < tabPages.Length; i++)
                if (tabPages[i] != null) tabPages[i].SetActive(i == k);
            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] == null) continue;
                var img = tabButtons[i].targetGraphic as Image;
                if (img != null) img.color = i == k
                    ? new Color(0.95f, 0.6f, 0.15f, 1f)
                    : new Color(0.16f, 0.12f, 0.1f, 0.95f);
            }
        }

        /// <summary>Подключить ползунок к GameSettings: задать границы, слушать и обновить надпись</summary>
        private void Bind(Slider s, System.Action<float> set)
        {
            if (s == null) return;
            // The range is forced to 0–1 whatever the inspector says, matching the percent labels
            // built in SetPercent.
            s.minValue = 0f; s.maxValue = 1f;
            // RefreshLabels runs after set so the label shows the value just stored.
            s.onValueChanged.AddListener(v => { set(v); RefreshLabels(); });
        }

        // Надписи обновляются при смене языка
        private void OnEnable()  => Loc.OnChanged += RefreshLabels;
        /// <summary>
        /// Loc.OnChanged is reached through the type, so without this the panel would stay
        /// subscribed after being disabled or destroyed.
        /// </summary>
        private void OnDisable() => Loc.OnChanged -= RefreshLabels;

        /// <param name="closed">вызвать, когда панель закрылась</param>
        public void Open(System.Action closed = null)
        {
            onClosed = closed;
            // SetValueWithoutNotify keeps the Bind listener from writing the same value back and
            // refreshing labels once per slider.
            if (masterSlider != null) masterSlider.SetValueWithoutNotify(GameSettings.MasterVolume);
            if (musicSlider != null) musicSlider.SetValueWithoutNotify(GameSettings.MusicVolume);
            if (sfxSlider != null) sfxSlider.SetValueWithoutNotify(GameSettings.SfxVolume);
            RefreshLabels();
            if (root != null) root.SetActive(true);
            // Called after the root is active to restore the saved tab page and the button
            // highlight.
            ShowTab(tab);
            // Prefers the first tab button; if the array is empty or its first entry is missing,
            // it falls back to the music slider, not the master one.
            var first = tabButtons.Length > 0 && tabButtons[0] != null ? tabButtons[0].gameObject
                       : (musicSlider != null ? musicSlider.gameObject : null);
            if (first != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(first);
        }

        public void Close()
        {
            // A second Close, or Close before Open, neither saves nor runs a callback.
            if (!IsOpen) return;
            GameSettings.Save();
            root.SetActive(false);
            // The field is cleared before the call, so a callback that calls Open again keeps the
            // new callback instead of having it wiped.
            var cb = onClosed; onClosed = null;
            cb?.Invoke();
        }

        private void ToggleLanguage()
        {
            // Flips between the two languages; any current value other than Russian switches to
            // Russian.
            Loc.Set(Loc.Current == Language.Russian ? Language.English : Language.Russian);
        }

        private void RefreshLabels()
        {
            SetPercent(masterValue, GameSettings.MasterVolume);
            SetPercent(musicValue, GameSettings.MusicVolume);
            SetPercent(sfxValue, GameSettings.SfxVolume);
            // Both language names are always shown, the current one highlighted and the other
            // dimmed through an alpha tag.
            if (languageValue != null)
                languageValue.text = Loc.Current == Language.Russian
                    ? "<color=#FFD98A>Русский</color>   <alpha=#55>English"
                    : "<alpha=#55>Русский   <alpha=#FF><color=#FFD98A>English</color>";
        }

        private static void SetPercent(TMP_Text t, float v)
        {
            // Example: 0.456 becomes 45.6 and is shown as "46%"; an exact half such as 12.5 rounds
            // to the even 12.
            if (t != null) t.SetText("{0}%", Mathf.RoundToInt(v * 100));
        }
    }
}
