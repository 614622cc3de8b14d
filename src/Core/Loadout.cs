using System;
using UnityEngine;

namespace Firewall.Core
{
    /// <summary>
    /// The player's ability loadout (PlayerPrefs-backed).
    /// Four slots hold the abilities they're made for: slots 0–1 active, 2–3 passive, enforced by equip.
    /// Owned flags for the purchasables; the always-owned starters just live in the slots.
    /// </summary>
    public static class Loadout
    {
        const string OwnedKey = "meta.owned.", SlotKey = "meta.slot.";

        /// <summary>fired after any loadout change so the hub (and anything else) refreshes.</summary>
        public static event Action OnChanged;

        /// <summary>
        /// Clears subscribers on play start so handlers from a previous session don't survive when
        /// domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => OnChanged = null;

        public static bool IsOwned(AbilityId id) => Abilities.IsStarter(id) || PlayerPrefs.GetInt(OwnedKey + (int)id, 0) == 1;

        /// <summary>spend the purchase price and mark it owned (caller checks affordability too).</summary>
        public static bool TryBuy(AbilityId id, int price)
        {
            // Owned items return false before any currency is spent.
            if (IsOwned(id) || !MetaProgress.TrySpend(price)) return false;
            PlayerPrefs.SetInt(OwnedKey + (int)id, 1);
            PlayerPrefs.Save();
            OnChanged?.Invoke();
            return true;
        }

        /// <summary>the ability in a slot, falling back to the default if the stored one's gone/invalid.</summary>
        public static AbilityId GetSlot(int slot)
        {
            // Out-of-range slots read the nearest end slot, e.g. 7 reads slot 3 and -2 reads slot
            // 0.
            slot = Mathf.Clamp(slot, 0, 3);
            var id = (AbilityId)PlayerPrefs.GetInt(SlotKey + slot, (int)Abilities.DefaultLoadout[slot]);
            // A stored id is used only if it is a defined enum value, still owned, and of the
            // slot's kind; otherwise the slot's default is shown, without rewriting the stored
            // value.
            return Enum.IsDefined(typeof(AbilityId), id) && IsOwned(id) && Abilities.IsActive(id) == (slot < 2) ? id : Abilities.DefaultLoadout[slot];
        }

        public static int SlotOf(AbilityId id)       // -1 = not equipped
        { for (int i = 0; i < 4; i++) if (GetSlot(i) == id) return i; return -1; }
        public static bool IsEquipped(AbilityId id) => SlotOf(id) >= 0;

        /// <summary>put an owned ability in a slot of its kind (slots 0–1 active, 2–3 passive) — a
        /// wrong-kind slot is a no-op, so the hub only offers valid ones. Other slots keep their ability.</summary>
        public static void Equip(int slot, AbilityId id)
        {
            // A slot below 2 accepts only active abilities.
            if (!IsOwned(id) || Abilities.IsActive(id) != (slot < 2)) return;
            int from = SlotOf(id);                          // swap back from wherever it sits
            if (from == slot) return;
            // Swap: the ability currently in the target slot moves to the old slot, so no ability
            // ever sits in two slots at once.
            if (from >= 0) PlayerPrefs.SetInt(SlotKey + from, (int)GetSlot(slot));   // …into its old slot
            PlayerPrefs.SetInt(SlotKey + slot, (int)id);
            PlayerPrefs.Save();
            OnChanged?.Invoke();
        }
    }
}
