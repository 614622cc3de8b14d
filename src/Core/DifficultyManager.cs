using UnityEngine;

namespace Firewall.Core
{
    /// <summary>
    /// Сложность: выбранная и открытые хранятся в PlayerPrefs, множители берутся из
    /// DifficultyData забега (нейтральные, пока его нет).
    /// </summary>
    public static class DifficultyManager
    {
        private const string SelectedKey = "meta.difficulty", UnlockedKey = "meta.difficultyUnlocked";

        /// <summary>The difficulty the run plays at; set by GameManager.</summary>
        internal static DifficultyData Current;

        public static float EnemyHealth => Current != null ? Current.enemyHealth : 1f;
        public static float EnemyDamage => Current != null ? Current.enemyDamage : 1f;
        public static float EnemySpeed => Current != null ? Current.enemySpeed : 1f;
        public static float Spawn => Current != null ? Current.spawn : 1f;
        public static float MaxAlive => Current != null ? Current.maxAlive : 1f;
        public static float LightDrop => Current != null ? Current.lightDrop : 1f;
        public static float BossHealth => Current != null ? Current.bossHealth : 1f;
        public static float BossCooldown => Current != null ? Current.bossCooldown : 1f;
        public static float BossDamage => Current != null ? Current.bossDamage : 1f;
        public static float Shards => Current != null ? Current.shards : 1f;
        /// <summary>Added to the elite chance.</summary>
        public static float EliteBonus => Current != null ? Current.eliteBonus : 0f;

        public static int SelectedIndex
        {
            get => PlayerPrefs.GetInt(SelectedKey, 0);
            set
            {
                PlayerPrefs.SetInt(SelectedKey, value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>The highest unlocked difficulty; 0 is always open.</summary>
        public static int UnlockedIndex => Mathf.Max(0, PlayerPrefs.GetInt(UnlockedKey, 0));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Current = null;

        public static bool IsUnlocked(int index) => index >= 0 && index <= UnlockedIndex;

        /// <summary>
        /// A win on the highest unlocked difficulty opens the next one, if there is one; returns
        /// its index, or -1 when nothing was unlocked.
        /// </summary>
        public static int RegisterWin(int index, int count)
        {
            if (index != UnlockedIndex || index + 1 >= count) return -1;
            PlayerPrefs.SetInt(UnlockedKey, index + 1);
            PlayerPrefs.Save();
            return index + 1;
        }
    }
}
