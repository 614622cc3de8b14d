using Firewall.Core;
using Firewall.Enemies;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Спавн врагов из пула: точка на кольце вокруг игрока в пределах арены, потолок живых.
    /// </summary>
    public class EnemySpawner : MonoBehaviour
    {
        [Tooltip("Радиус обычного спавна вокруг игрока, м")]
        [SerializeField, Min(1f)] private float spawnRadius = 18f;
        [Tooltip("Потолок живых врагов (WaveManager задаёт его со сложностью)")]
        [SerializeField, Min(1)] private int maxAlive = 150;

        public int MaxAlive { set => maxAlive = value; }
        public bool CanSpawn => EnemyRegistry.Count < maxAlive;
        public float SpawnRadius => spawnRadius;

        public void Spawn(EnemyData data, float health, float speed, float damage, bool elite)
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.Player == null) return;
            SpawnAt(data, GetSpawnPoint(gm.Player.position, spawnRadius), health, speed, damage, elite);
        }

        /// <summary>Null when there is no pool, no prefab or no EnemyController on it.</summary>
        public EnemyController SpawnAt(EnemyData data, Vector3 position, float health, float speed, float damage, bool elite = false)
        {
            if (data == null || data.prefab == null || ObjectPool.Instance == null) return null;
            var enemy = ObjectPool.Instance.Get(data.prefab, ClampToArena(position), Quaternion.identity)
                .GetComponent<EnemyController>();
            // After the pool's OnSpawned, which resets what Init sets.
            if (enemy != null) enemy.Init(data, health, speed, damage, elite);
            return enemy;
        }

        /// <summary>
        /// A point at radius around center on the ground plane; an axis that leaves the arena is
        /// mirrored about center, so the point keeps its distance instead of landing by a player
        /// at the wall.
        /// </summary>
        public Vector3 GetSpawnPoint(Vector3 center, float radius)
        {
            float a = Random.Range(0f, Mathf.PI * 2f);
            Vector3 p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
            Vector3 inside = ClampToArena(p);
            if (inside.x != p.x) p.x = 2f * center.x - p.x;
            if (inside.z != p.z) p.z = 2f * center.z - p.z;
            return ClampToArena(p);
        }

        /// <summary>Keeps x and z within the arena half size of the GameManager (63 without one).</summary>
        public Vector3 ClampToArena(Vector3 p)
        {
            var gm = GameManager.Instance;
            Vector2 half = gm != null ? gm.ArenaHalfSize : new Vector2(63f, 63f);
            p.x = Mathf.Clamp(p.x, -half.x, half.x);
            p.z = Mathf.Clamp(p.z, -half.y, half.y);
            return p;
        }
    }
}
