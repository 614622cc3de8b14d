/*
 * Runs the level-up choice. UpgradePanel receives offers from UpgradeManager's OnOffersReady,
 * fills one UpgradeCardUI per offer and hides spare cards. A click or a digit key from 1 to 4
 * leads to Choose, which closes the panel and passes the offer to manager.Choose. Input is ignored
 * for inputDelay seconds of unscaled time after showing, while the panel fades in. Any game state
 * other than LevelUp closes an open panel.
 */
using System.Collections.Generic;
using Firewall.Core;
using Firewall.RPG;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Firewall.UI
{
    /// <summary>
    /// Fills one card's texts and colours from an offer; each reference is optional and skipped
    /// when unassigned.
    /// </summary>
    public class UpgradeCardUI : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private Image frame;
        [SerializeField] private Image glow;
        [SerializeField] private TMP_Text title;
        [SerializeField] private TMP_Text rarity;
        [SerializeField] private TMP_Text description;
        [SerializeField] private TMP_Text level;
        [SerializeField] private TMP_Text category;
        [SerializeField] private TMP_Text keyHint;

        public Button Button => button;

        public void Set(UpgradeManager.Offer offer, int index)
        {
            Color c = UpgradeData.RarityColor(offer.rarity);
            if (frame != null)
            {
                frame.color = c;
            }

            if (glow != null)
            {
                // Same hue as the frame at a fixed 0.18 alpha.
                glow.color = new Color(c.r, c.g, c.b, 0.18f);
            }

            if (title != null)
            {
                title.text = offer.data.LocalizedName;
            }

            if (rarity != null)
            {
                rarity.text = UpgradeData.RarityName(offer.rarity);
                rarity.color = c;
            }

            if (description != null)
            {
                description.text = offer.data.DescribeFor(offer.rarity, offer.picksBefore);
            }

            if (level != null)
            {
                // picksBefore 0 marks a first pick; otherwise the level string gets the current
                // and next level, for example 2 and 3.
                level.text = offer.picksBefore == 0
                    ? Loc.T("upgrade.new")
                    : Loc.F("upgrade.level", offer.picksBefore, offer.picksBefore + 1);
            }

            if (category != null)
            {
                category.text = CategoryName(offer.data.category);
            }

            if (keyHint != null)
            {
                // Shown 1-based so it matches the digit keys read in UpgradePanel.Update.
                keyHint.text = (index + 1).ToString();
            }
        }

        private static string CategoryName(UpgradeCategory c)
        {
            switch (c)
            {
                case UpgradeCategory.Attack: return Loc.T("cat.attack");
                case UpgradeCategory.Light: return Loc.T("cat.light");
                case UpgradeCategory.Defense: return Loc.T("cat.defense");
                // Any category not listed above is labelled as an ability.
                default: return Loc.T("cat.ability");
            }
        }
    }

    /// <summary>
    /// Окно выбора улучшения. Пауза — внутри UpgradeManager (timeScale), панель только показывает и
    /// принимает выбор. Включается и выключается своим root-объектом.
    /// </summary>
    public class UpgradePanel : MonoBehaviour
    {
        [SerializeField] private UpgradeManager manager;
        [SerializeField] private GameObject root;
        [SerializeField] private CanvasGroup group;
        [SerializeField] private TMP_Text header;
        [SerializeField] private UpgradeCardUI[] cards;
        [Tooltip("Защита от случайного нажатия, с")]
        [SerializeField] private float inputDelay = 0.35f;

        /// <summary>
        /// Holds the shown offers; card i maps to current[i], which Choose reads by index.
        /// </summary>
        private readonly List<UpgradeManager.Offer> current = new List<UpgradeManager.Offer>(4);
        /// <summary>
        /// Unscaled time of the last Show, used for both the fade and the input delay.
        /// </summary>
        private float shownAt;
        private bool open;

        private void Awake()
        {
            for (int i = 0; i < cards.Length; i++)
            {
                // A copy made on each pass; without it, every lambda would capture the one shared
                // loop variable and pass cards.Length.
                int idx = i;
                cards[i].Button.onClick.AddListener(() => Choose(idx));
            }

            if (root != null)
            {
                // Hidden until the first offers arrive.
                root.SetActive(false);
            }
        }

        private void OnEnable()
        {
            if (manager != null)
            {
                manager.OnOffersReady += Show;
            }

            // A re-enable takes back what OnDisable removed; Start covers a manager not yet awake.
            if (GameManager.Instance != null)
            {
                GameManager.Instance.OnStateChanged += OnState;
            }
        }

        private void OnDisable()
        {
            if (manager != null)
            {
                manager.OnOffersReady -= Show;
            }

            if (GameManager.Instance != null)
            {
                GameManager.Instance.OnStateChanged -= OnState;
            }
        }

        /// <summary>
        /// Subscribed in Start too, so GameManager.Instance has had its own Awake; removed first,
        /// so a manager already awake at OnEnable keeps one subscription.
        /// </summary>
        private void Start()
        {
            if (GameManager.Instance != null)
            {
                GameManager.Instance.OnStateChanged -= OnState;
                GameManager.Instance.OnStateChanged += OnState;
            }
        }

        private void OnState(GameState s)
        {
            // Closing here does not call manager.Choose, so leaving LevelUp simply drops the
            // offers.
            if (s != GameState.LevelUp && open)
            {
                open = false;
                root.SetActive(false);
            }
        }

        private void Show(int level, IReadOnlyList<UpgradeManager.Offer> offers)
        {
            current.Clear();
            // The offers are copied in, so later changes to the manager's list do not alter the
            // cards.
            current.AddRange(offers);
            if (header != null)
            {
                header.text = Loc.F("upgrade.header", level);
            }

            for (int i = 0; i < cards.Length; i++)
            {
                bool has = i < current.Count;
                // Cards past the offer count are hidden, and Choose also rejects their indices.
                cards[i].gameObject.SetActive(has);
                if (has)
                {
                    cards[i].Set(current[i], i);
                }
            }

            root.SetActive(true);
            open = true;
            shownAt = Time.unscaledTime;
            if (group != null)
            {
                group.alpha = 0f; // Достаётся плавным фейдом в Update, без резкого появления.
            }

            // С геймпада без выбранного объекта панель не откликается — курсор встаёт на первую карточку.
            if (EventSystem.current != null && current.Count > 0)
            {
                EventSystem.current.SetSelectedGameObject(cards[0].Button.gameObject);
            }
        }

        private void Update()
        {
            if (!open)
            {
                return;
            }

            float since = Time.unscaledTime - shownAt;
            if (group != null)
            {
                // Alpha reaches 1 after 0.2 s; at 0.1 s it is 0.5.
                group.alpha = Mathf.Clamp01(since / 0.2f);
                // Buttons stay non-interactable until inputDelay, matching the keyboard check
                // below.
                group.interactable = since >= inputDelay;
            }

            if (since < inputDelay)
            {
                return;
            }

            Keyboard kb = Keyboard.current;
            if (kb == null)
            {
                return;
            }

            // The else-if chain takes at most one pick per frame; a key with no matching offer is
            // rejected in Choose.
            if (kb.digit1Key.wasPressedThisFrame || kb.numpad1Key.wasPressedThisFrame)
            {
                Choose(0);
            }
            else if (kb.digit2Key.wasPressedThisFrame || kb.numpad2Key.wasPressedThisFrame)
            {
                Choose(1);
            }
            else if (kb.digit3Key.wasPressedThisFrame || kb.numpad3Key.wasPressedThisFrame)
            {
                Choose(2);
            }
            else if (kb.digit4Key.wasPressedThisFrame || kb.numpad4Key.wasPressedThisFrame)
            {
                Choose(3);
            }
        }

        private void Choose(int index)
        {
            // The delay is checked again because button clicks reach Choose directly, and with
            // group null nothing else blocks them.
            if (!open || index >= current.Count || Time.unscaledTime - shownAt < inputDelay)
            {
                return;
            }

            // The panel closes before the hand-off, so if manager.Choose changes the state and
            // OnState runs, open is already false.
            open = false;
            root.SetActive(false);
            if (EventSystem.current != null)
            {
                // Clears the selection so it does not stay on a hidden card button.
                EventSystem.current.SetSelectedGameObject(null);
            }

            manager.Choose(current[index]);
        }
    }
}
