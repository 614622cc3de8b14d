/*
 * Keeps a persistent shard total under one PlayerPrefs key. Add and TrySpend read Currency, write
 * and save the new total, then report it through OnCurrencyChanged.
 */
using System;
using UnityEngine;

namespace Firewall.Core
{
    /// <summary>
    /// Мета-прогрессия между забегами: валюта (осколки тьмы). Хранится в PlayerPrefs.
    /// </summary>
    public static class MetaProgress
    {
        private const string CurrencyKey = "meta.shards";

        public static event Action<int> OnCurrencyChanged;

        public static int Currency => PlayerPrefs.GetInt(CurrencyKey, 0);

        /// <summary>
        /// Clears subscribers left over from a previous play session when the editor skips domain
        /// reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            OnCurrencyChanged = null;
        }

        public static void Add(int amount)
        {
            if (amount <= 0)
            {
                return;
            }
            PlayerPrefs.SetInt(CurrencyKey, Currency + amount);
            PlayerPrefs.Save();
            OnCurrencyChanged?.Invoke(Currency);
        }

        /// <summary>Списать валюту. False — если не хватает.</summary>
        public static bool TrySpend(int amount)
        {
            // A negative amount or too small a balance fails with no change; a zero amount
            // succeeds and still saves and raises the event.
            if (amount < 0 || Currency < amount)
            {
                return false;
            }
            PlayerPrefs.SetInt(CurrencyKey, Currency - amount);
            PlayerPrefs.Save();
            OnCurrencyChanged?.Invoke(Currency);
            return true;
        }
    }
}
