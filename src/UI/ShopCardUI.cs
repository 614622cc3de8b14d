/*
 * Shop card for one ability: icon, localized name and description, a buy button while the ability
 * is not owned, and two slot buttons once it is. Init stores the catalog and wires the buttons;
 * until then Price is 0. Buy and Equip pass the choice to Loadout and play a UI sound but do not
 * redraw the card. Refresh rebuilds everything from Loadout, MetaProgress and the catalog, and
 * ShopPanel calls it on loadout, currency and language changes.
 */
using Firewall.Core;
using Firewall.Systems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Firewall.UI
{
    /// <summary>
    /// Карточка одной способности в магазине. Купил — можно поставить в слот.
    /// </summary>
    public class ShopCardUI : MonoBehaviour
    {
        [SerializeField] private AbilityId ability;
        [SerializeField] private Image icon;
        [SerializeField] private Image frame;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text descText;

        [SerializeField] private Button buyButton;
        [SerializeField] private TMP_Text buyLabel;

        // Два слота: купленную способность можно поставить в любой из них
        [SerializeField] private Button slotA;
        [SerializeField] private Button slotB;
        [SerializeField] private TMP_Text slotALabel;
        [SerializeField] private TMP_Text slotBLabel;

        public AbilityId Ability => ability;
        /// <summary>Кнопка для первого выбора с геймпада: купить, иначе — в первый слот</summary>
        public Button FirstButton => Loadout.IsOwned(ability) ? slotA : buyButton;

        /// <summary>
        /// Frame colour when the ability sits in a slot; an owned but unequipped ability gets a
        /// middle tint, and Locked marks one not yet bought.
        /// </summary>
        private static readonly Color Owned = new Color(1f, 0.82f, 0.4f);
        private static readonly Color Locked = new Color(0.45f, 0.42f, 0.5f);

        private AbilityCatalog catalog;

        /// <summary>
        /// Listeners are added on each call; ShopPanel calls it once per card from its Awake.
        /// </summary>
        public void Init(AbilityCatalog cat)
        {
            catalog = cat;
            if (buyButton != null) buyButton.onClick.AddListener(Buy);
            if (slotA != null) slotA.onClick.AddListener(() => Equip(0));
            if (slotB != null) slotB.onClick.AddListener(() => Equip(1));
        }

        // Первый слот активки — 0, второй — 1 (слоты пасс. способностей — 2 и 3)
        private int BaseSlot => Abilities.IsActive(ability) ? 0 : 2;
        /// <summary>
        /// Falls back to 0 when there is no catalog or no entry for this ability.
        /// </summary>
        private int Price => catalog != null && catalog.Get(ability) != null ? catalog.Get(ability).price : 0;

        private void Buy()
        {
            // The purchase sound plays only when Loadout reports the purchase went through.
            if (Loadout.TryBuy(ability, Price)) AudioManager.PlayUI(SoundId.ShopBuy);
        }

        private void Equip(int k)
        {
            // Example: a passive ability with k = 1 goes to slot 2 + 1 = 3; an active one with k =
            // 0 goes to slot 0.
            Loadout.Equip(BaseSlot + k, ability);
            AudioManager.PlayUI(SoundId.ShopEquip);
        }

        public void Refresh()
        {
            var entry = catalog != null ? catalog.Get(ability) : null;
            bool owned = Loadout.IsOwned(ability);
            // A negative value means the ability is in no slot, which the frame check below relies
            // on.
            int equippedIn = Loadout.SlotOf(ability);

            if (icon != null && entry != null)
            {
                icon.sprite = entry.icon;
                icon.color = owned ? Color.white : new Color(0.7f, 0.7f, 0.75f);
            }
            if (nameText != null) nameText.text = AbilityCatalog.Name(ability);
            if (descText != null)
            {
                descText.text = Loc.T("ab." + ability + ".shop");
            }
            // Three states: equipped, owned but not in a slot, not owned.
            if (frame != null) frame.color = equippedIn >= 0 ? Owned : (owned ? new Color(0.75f, 0.6f, 0.4f) : Locked);

            if (buyButton != null)
            {
                buyButton.gameObject.SetActive(!owned);
                // Example: with 90 currency and a price of 100 the button is disabled; it is also
                // hidden once the ability is owned.
                buyButton.interactable = MetaProgress.Currency >= Price;
                if (buyLabel != null) buyLabel.text = Loc.F("shop.buy", Price);
            }

            // Кнопки слотов видны только у купленной способности.
            int baseSlot = BaseSlot;
            // Labels use 1-based numbers, so a passive card shows slots 3 and 4, an active card
            // slots 1 and 2.
            SetSlot(slotA, slotALabel, owned, baseSlot, equippedIn == baseSlot);
            SetSlot(slotB, slotBLabel, owned, baseSlot + 1, equippedIn == baseSlot + 1);
        }

        private static void SetSlot(Button btn, TMP_Text label, bool owned, int slotIndex, bool equipped)
        {
            if (btn == null) return;
            // Both slot buttons are hidden until the ability is bought.
            btn.gameObject.SetActive(owned);
            if (label != null)
                label.text = equipped ? Loc.F("shop.inSlot", slotIndex + 1) : Loc.F("shop.toSlot", slotIndex + 1);
            var img = btn.targetGraphic as Image;
            if (img != null) img.color = equipped
                ? new Color(0.95f, 0.6f, 0.15f, 1f)
                : new Color(0.16f, 0.12f, 0.1f, 0.95f);
        }
    }
}
