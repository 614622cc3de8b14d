/*
 * Runs the main menu. Start and Settings hide the main buttons and open the lobby or settings
 * panel, and each panel gets a close callback that restores the buttons and reselects the button
 * that opened it. Escape or the gamepad east button closes whichever panel is open. The currency
 * label refreshes on currency changes, language changes and return from the lobby.
 */
using Firewall.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Firewall.UI
{
    public class MainMenuUI : MonoBehaviour
    {
        [SerializeField] private Button startButton;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button quitButton;
        [SerializeField] private GameObject mainButtons;
        [SerializeField] private SettingsPanel settings;
        [SerializeField] private ShopPanel lobby;
        [SerializeField] private TMP_Text currencyText;

        private void Awake()
        {
            // Time scale is set back to 1 when the menu wakes, whatever value it was left at.
            Time.timeScale = 1f;
            if (startButton != null) startButton.onClick.AddListener(OpenLobby);
            if (settingsButton != null) settingsButton.onClick.AddListener(OpenSettings);
            if (quitButton != null) quitButton.onClick.AddListener(Quit);
        }

        private void Start()
        {
            Select(startButton);
            RefreshCurrency();
        }

        private void OnEnable()
        {
            MetaProgress.OnCurrencyChanged += OnCurrency;
            Loc.OnChanged += RefreshCurrency;
        }

        private void OnDisable()
        {
            MetaProgress.OnCurrencyChanged -= OnCurrency;
            Loc.OnChanged -= RefreshCurrency;
        }

        /// <summary>
        /// The passed amount is ignored; RefreshCurrency reads MetaProgress.Currency itself.
        /// </summary>
        private void OnCurrency(int _) => RefreshCurrency();

        private void RefreshCurrency()
        {
            if (currencyText != null)
                currencyText.text = Loc.F("menu.currency", MetaProgress.Currency);
        }

        private void Update()
        {
            bool back = (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) ||
                        (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame);
            if (!back) return;

            // One press closes at most one panel, with settings checked before the lobby; with
            // neither open it does nothing.
            if (settings != null && settings.IsOpen) { settings.Close(); return; }
            if (lobby != null && lobby.IsOpen) { lobby.Close(); return; }
        }

        private void OpenLobby()
        {
            if (lobby == null) return;
            SetMain(false);
            // The callback also refreshes the currency in case it changed while the lobby was
            // open, and puts focus back on Start for keyboard and gamepad navigation.
            lobby.Open(() => { SetMain(true); RefreshCurrency(); Select(startButton); });
        }

        private void OpenSettings()
        {
            if (settings == null) return;
            SetMain(false);
            settings.Open(() => { SetMain(true); Select(settingsButton); });
        }

        private void SetMain(bool on)
        {
            if (mainButtons != null) mainButtons.SetActive(on);
        }

        private static void Select(Button b)
        {
            // Selection needs a current EventSystem; without one the call is skipped.
            if (b != null && UnityEngine.EventSystems.EventSystem.current != null)
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(b.gameObject);
        }

        private static void Quit() => Application.Quit();
    }
}
