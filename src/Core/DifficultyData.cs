/*
 * Holds one difficulty level as a Unity asset: a localization key for its name, a color,
 * multipliers for enemies, bosses, drops and shards, and an elite chance that is added rather than
 * multiplied. Summary turns seven of these fields (spawn, enemy health, damage and speed, elite,
 * drop and shards) into signed whole percentages and joins them with a separator. It leaves out
 * any field that rounds to zero. The boss fields and maxAlive never appear in it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Firewall.Core
{
    /// <summary>
    /// Уровень сложности: название, цвет и множители, которые раздаёт DifficultyManager.
    /// </summary>
    [CreateAssetMenu(menuName = "FIREWALL/Difficulty Data", fileName = "DifficultyData")]
    public class DifficultyData : ScriptableObject
    {
        [Tooltip("Ключ Loc: diff.spark, diff.flame, diff.inferno")]
        public string nameKey = "diff.spark";
        public Color color = Color.white;

        [Header("Множители (1 — без изменений)")]
        [Min(0.1f)] public float enemyHealth = 1f;
        [Min(0.1f)] public float enemyDamage = 1f;
        [Min(0.1f)] public float enemySpeed = 1f;
        [Tooltip("Частота спавна и размер роёв")]
        [Min(0.1f)] public float spawn = 1f;
        [Min(0.1f)] public float maxAlive = 1f;
        [Tooltip("Шанс выпадения искр")]
        [Min(0f)] public float lightDrop = 1f;
        [Min(0.1f)] public float bossHealth = 1f;
        [Tooltip("Меньше — босс атакует чаще")]
        [Min(0.1f)] public float bossCooldown = 1f;
        [Min(0.1f)] public float bossDamage = 1f;
        [Min(0f)] public float shards = 1f;
        [Tooltip("Прибавка к шансу элиты (0 — без изменений)")]
        [Range(0f, 1f)] public float eliteBonus;

        public string DisplayName => Loc.T(nameKey);

        /// <summary>
        /// What differs from the base difficulty, e.g. "health +50%  ·  shards +100%"; empty when
        /// every multiplier is neutral, so the shop shows its own hint.
        /// </summary>
        public string Summary
        {
            get
            {
                var parts = new List<string>();
                Add(parts, "diff.sum.count", spawn - 1f);
                Add(parts, "diff.sum.hp", enemyHealth - 1f);
                Add(parts, "diff.sum.dmg", enemyDamage - 1f);
                Add(parts, "diff.sum.speed", enemySpeed - 1f);
                // eliteBonus is already an offset whose neutral value is 0, so 1 is not subtracted
                // from it; 0.1 shows as +10%.
                Add(parts, "diff.sum.elite", eliteBonus);
                Add(parts, "diff.sum.drop", lightDrop - 1f);
                Add(parts, "diff.sum.shards", shards - 1f);
                return string.Join("  ·  ", parts);
            }
        }

        /// <summary>
        /// Summary calls this once per field, in a fixed order, and that order is the order the
        /// parts appear in.
        /// </summary>
        private static void Add(List<string> parts, string key, float delta)
        {
            // Worked example: enemyHealth 1.5 gives a delta of 0.5 and a percent of 50, shown as
            // "+50%". spawn 0.75 gives -25, shown as "-25%". A delta of 0.004 rounds to 0 and is
            // skipped.
            int percent = Mathf.RoundToInt(delta * 100f);
            if (percent != 0) parts.Add(Loc.F(key, percent.ToString("+0;-0") + "%"));
        }
    }
}
