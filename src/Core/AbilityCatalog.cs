using System;
using System.Collections.Generic;
using UnityEngine;

namespace Firewall.Core
{
    /// <summary>
    /// Каталог способностей для магазина и HUD: иконка, цена и цвет. Названия и описания — из Loc.
    /// </summary>
    [CreateAssetMenu(menuName = "FIREWALL/Ability Catalog", fileName = "AbilityCatalog")]
    public class AbilityCatalog : ScriptableObject
    {
        [Serializable]
        public class Entry
        {
            public AbilityId id;
            public Sprite icon;
            [Tooltip("Цена в осколках")]
            [Min(0)] public int price;
            public Color accent = Color.white;
        }

        public List<Entry> entries = new List<Entry>();

        /// <summary>The first entry for the ability, or null when the catalog has none.</summary>
        public Entry Get(AbilityId id)
        {
            foreach (var e in entries)
                if (e != null && e.id == id) return e;
            return null;
        }

        public static string Name(AbilityId id) => Loc.T("ab." + id + ".name");

        public static string Description(AbilityId id) => Loc.T("ab." + id + ".desc");
    }
}
