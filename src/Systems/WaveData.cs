/*
 * Tuning data for a run: timed segments with spawn rates and opening groups, chest events,
 * darkness waves, boss timings and enemy scaling over time. Times are in seconds from the start of
 * the run. The three multiplier methods turn elapsed seconds into linear per-minute growth for
 * health and damage, and capped growth for speed.
 */
using System.Collections.Generic;
using Firewall.Enemies;
using Firewall.RPG;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Данные волн: сегменты времени (интенсивность, редкие элиты), сундуки,
    /// волны тьмы, босс и масштабирование мобов по времени.
    /// </summary>
    [CreateAssetMenu(menuName = "FIREWALL/Wave Data", fileName = "WaveData")]
    public class WaveData : ScriptableObject
    {
        [System.Serializable]
        public class SpawnEntry
        {
            public EnemyData enemy;
            [Tooltip("Врагов в минуту")] public float perMinute = 30f;
            /// <summary>
            /// Enemies spawned together in one group; at least one.
            /// </summary>
            [Min(1)] public int groupSize = 1;
        }

        [System.Serializable]
        public class Segment
        {
            public string label;
            [Tooltip("Секунды от начала забега")] public float startTime;
            public float endTime;
            /// <summary>
            /// Chance per spawn, from 0 to 1, that the enemy is elite.
            /// </summary>
            [Range(0f, 1f)] public float eliteChance;

            [Tooltip("В начале сегмента — кольцо врагов вокруг игрока")] public int ringCount;
            public EnemyData ringEnemy;

            [Tooltip("В начале сегмента — группа врагов недалеко от игрока (у края экрана), чтобы бой начинался сразу")] public int openingCount;
            public EnemyData openingEnemy;
            [Min(3f), Tooltip("Расстояние стартовой группы от игрока, м")]
            public float openingRadius = 10f;

            public List<SpawnEntry> spawns = new List<SpawnEntry>();
        }

        [System.Serializable]
        public class ChestEvent
        {
            [Tooltip("Секунды от начала забега")]
            public float time = 300f;

            [Tooltip("Минимальная редкость улучшения в рулетке")]
            public Rarity minRarity = Rarity.Rare;
        }

        public List<Segment> segments = new List<Segment>();

        [Header("Сундуки (рулетка улучшений)")]
        public List<ChestEvent> chests = new List<ChestEvent>();

        [Tooltip("HP сундука на 0:00 (дальше × рост HP мобов по времени); ≈ 3 моба")]
        [Min(1f)]
        public float chestHealth = 240f;

        [Tooltip("Расстояние от игрока при появлении, м (за краем экрана)"), Min(5f)]
        public float chestDistance = 22f;

        [Header("Волна тьмы (жаровни спасают)")]
        [Tooltip("Начало каждой волны, секунды от начала забега")]
        public List<float> darknessWaves = new List<float>();

        [Min(1f)] public float darknessDuration = 60f;

        [Tooltip("Потеря света в секунду вне зажжённой жаровни"), Min(0f)]
        public float darknessDrainPerSecond = 1.5f;

        /// <summary>
        /// As a fraction of the light, 0.15 means darkness stops draining at 15%.
        /// </summary>
        [Tooltip("Тьма не опускает свет ниже этой доли (не убивает сама)"), Range(0f, 1f)]
        public float darknessLightFloor = 0.15f;

        [Tooltip("Множитель частоты спавна во время волны"), Min(0f)]
        public float darknessSpawnMultiplier = 1.4f;

        /// <summary>
        /// With the defaults the warning comes 30 seconds before the boss appears at 780 s.
        /// </summary>
        [Header("Босс")]
        public float bossWarningTime = 750f;
        public float bossSpawnTime = 780f;

        [Tooltip("После этого времени босс в ярости, свет Ember тает")]
        public float enrageTime = 960f;

        public float enrageLightDrainPerSecond = 1f;

        [Header("Усиление мобов по времени (доля в минуту)")]
        public float healthPerMinute = 0.12f;
        public float damagePerMinute = 0.06f;
        public float speedPerMinute = 0.02f;

        public float maxSpeedMultiplier = 1.3f;

        [Header("Общие")]
        [Min(1)] public int maxAlive = 150;

        [Tooltip("Множитель частоты спавна (сложность)")]
        public float spawnMultiplier = 1f;

        /// <summary>
        /// Linear growth from 1 at the start of the run: at 600 s the defaults give 2.2 for health
        /// and 1.6 for damage.
        /// </summary>
        public float HealthMultiplier(float seconds) => 1f + healthPerMinute * seconds / 60f;
        public float DamageMultiplier(float seconds) => 1f + damagePerMinute * seconds / 60f;
        /// <summary>
        /// Speed grows the same way but is capped. The defaults give 1.2 at 600 s and reach the 1.3
        /// cap at 900 s.
        /// </summary>
        public float SpeedMultiplier(float seconds) =>
            Mathf.Min(maxSpeedMultiplier, 1f + speedPerMinute * seconds / 60f);
    }
}
