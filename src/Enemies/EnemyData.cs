/*
 * Holds one enemy type's base stats as an editor-created asset. EnemyController reads speed,
 * damage, health and contact fields and multiplies them for difficulty and elite status.
 * EnemyHealth reads the death effect and timings.
 */
using UnityEngine;

namespace Firewall.Enemies
{
    /// <summary>
    /// Параметры врага (ScriptableObject). Создавай через
    /// Assets → Create → FIREWALL → Enemy Data.
    /// </summary>
    [CreateAssetMenu(menuName = "FIREWALL/Enemy Data", fileName = "EnemyData")]
    public class EnemyData : ScriptableObject
    {
        public string enemyName = "Ghost";
        [Tooltip("Ступень силы: 1 — слабейший")]
        public int tier = 1;
        public GameObject prefab;

        [Header("Характеристики (на 0:00, дальше растут по таймлайну)")]
        [Min(1f)] public float maxHealth = 18f;
        [Min(0f)] public float moveSpeed = 2.6f;
        /// <summary>
        /// Degrees per second for RotateTowards: 360 means a full turn in one second.
        /// </summary>
        [Min(1f)] public float turnSpeed = 360f;

        [Header("Контактный урон (снимает Luminance)")]
        [Min(0f)] public float contactDamage = 6f;
        [Min(0.05f)] public float damageInterval = 1f;
        /// <summary>
        /// Added to both radii to form the contact distance.
        /// </summary>
        [Min(0f)] public float contactPadding = 0.15f;

        [Header("Награда")]
        [Min(0f)] public int xpReward = 1;
        [Range(0f, 1f)] public float sparkDropChance = 0.18f;

        [Header("Элитный вариант")]
        public float eliteHealthMultiplier = 3f;
        public float eliteDamageMultiplier = 1.3f;
        public float eliteScale = 1.3f;
        public int eliteXpMultiplier = 5;
        [Range(0f, 1f)] public float eliteSparkDropChance;
        [ColorUsage(false, true)] public Color eliteGlow = new Color(0.32f, 0.07f, 0.55f);

        [Header("Эффекты")]
        public GameObject deathEffectPrefab;
        [Tooltip("Длительность анимации смерти до распада")]
        [Min(0f)] public float deathAnimTime = 0.45f;
        [Min(0f)] public float deathDuration = 0.35f;
    }
}
