/*
 * Describes one upgrade as an editor-created asset: its identity, names in two languages, its
 * category and per-rarity numbers. The arrays primary, secondary and repeatSecondary are indexed
 * by the Rarity value as an int. Description templates take {0} as the primary value and {1} as
 * the secondary value. DescribeFor switches to the repeat template once the upgrade has been
 * picked before. The static helpers map a rarity to its display name and colour.
 */
using System.Globalization;
using UnityEngine;
using Firewall.Core;
using Firewall.Player;

namespace Firewall.RPG
{
    /// <summary>
    /// Adds an entry to the editor's Create menu, so upgrade assets can be made without code.
    /// </summary>
    [CreateAssetMenu(menuName = "FIREWALL/Upgrade", fileName = "Upgrade")]
    public class UpgradeData : ScriptableObject
    {
        public UpgradeId id;
        [Tooltip("Название (English)")] public string displayName;
        [Tooltip("Название (русский)")] public string displayNameRu;
        /// <summary>
        /// LocalizedName returns the Russian name only when the language is not English and that
        /// name is set; otherwise it returns displayName.
        /// </summary>
        public UpgradeCategory category;

        /// <summary>Имя с учётом языка.</summary>
        public string LocalizedName => (!Loc.IsEnglish && !string.IsNullOrEmpty(displayNameRu)) ? displayNameRu : displayName;

        [Tooltip("Описание (русский), {0}/{1} — значения редкости")]
        [TextArea] public string descriptionFormat = "{0}";
        [Tooltip("Описание (English)")] [TextArea] public string descriptionFormatEn = "{0}";
        [Tooltip("Выпадает, только если эта способность снаряжена в забеге")]
        public bool requiresAbility;
        public AbilityId ability;
        [Header("Повторный выбор (если текст отличается: щит, нова)")] [TextArea] public string repeatDescription;
        [TextArea] public string repeatDescriptionEn;
        [Min(1)] public int maxPicks = 5;
        [Min(0f)] public float weight = 1f;

        // Значения для редкостей (Rarity): Обычная, Редкая, Эпическая, Легендарная
        [Tooltip("Обычная, Редкая, Эпическая, Легендарная")]
        public float[] primary = new float[4];
        /// <summary>
        /// Same layout as primary: one value per rarity, supplying {1} in the description.
        /// </summary>
        public float[] secondary = new float[4];
        [Tooltip("Второе значение для повторного выбора, по редкостям (напр. −N с перезарядки новы)")]
        public float[] repeatSecondary = new float[0];

        /// <summary>
        /// Missing or short arrays yield 0 instead of throwing; a two-entry array asked for index 3
        /// returns 0.
        /// </summary>
        public float Primary(Rarity r) => primary != null && primary.Length > (int)r ? primary[(int)r] : 0f;
        public float Secondary(Rarity r) => secondary != null && secondary.Length > (int)r ? secondary[(int)r] : 0f;
        /// <summary>
        /// With the default empty array, the repeat value always falls back to the regular
        /// secondary value.
        /// </summary>
        public float RepeatSecondary(Rarity r) => repeatSecondary != null && repeatSecondary.Length > (int)r ? repeatSecondary[(int)r] : Secondary(r);

        public string DescribeFor(Rarity r, int picksBefore)
        {
            // Uses the repeat text only after at least one earlier pick, and only if
            // repeatDescription is non-empty; otherwise it uses the first-pick description.
            if (picksBefore <= 0 || string.IsNullOrEmpty(repeatDescription)) return Describe(r);
            return string.Format(CultureInfo.InvariantCulture, Loc.Pick(repeatDescription, repeatDescriptionEn),
                Fmt(Primary(r)), Fmt(RepeatSecondary(r)));
        }

        /// <summary>Описание с подставленными значениями выбранной редкости.</summary>
        public string Describe(Rarity r)
            => string.Format(CultureInfo.InvariantCulture, Loc.Pick(descriptionFormat, descriptionFormatEn), Fmt(Primary(r)), Fmt(Secondary(r)));

        /// <summary>
        /// Whole values print without decimals, so 3.0 gives "3"; other values print with at most
        /// two decimals, so 2.333 gives "2.33". The invariant culture keeps a dot as the separator
        /// on every system locale.
        /// </summary>
        private static string Fmt(float v) => Mathf.Approximately(v, Mathf.Round(v))
            ? Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture)
            : v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// The default arm covers Legendary and any value outside the four named rarities.
        /// </summary>
        public static string RarityName(Rarity r) => r switch
        {
            Rarity.Common    => Loc.T("rarity.common"),
            Rarity.Rare      => Loc.T("rarity.rare"),
            Rarity.Epic      => Loc.T("rarity.epic"),
            _                => Loc.T("rarity.legendary")
        };

        /// <summary>
        /// As in RarityName, any rarity past Epic gets the Legendary colour.
        /// </summary>
        public static Color RarityColor(Rarity r) => r switch
        {
            Rarity.Common    => new Color(0.85f, 0.85f, 0.85f),
            Rarity.Rare      => new Color(0.3f, 0.6f, 1f),
            Rarity.Epic      => new Color(0.75f, 0.35f, 1f),
            _                => new Color(1f, 0.75f, 0.2f)      // Легендарная — золотой
        };
    }
}
