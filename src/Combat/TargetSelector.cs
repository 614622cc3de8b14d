/*
 * Picks enemies from EnemyRegistry.ActiveEnemies that lie within a horizontal radius, taken from
 * EmberStats or 8 by default and widened by each enemy's BodyRadius. A timer reruns Search every
 * searchInterval seconds to keep the closest living enemy as CurrentTarget, and the getter reruns
 * it at once if the cached target died or was disabled. GetNearest fills a caller's list with up
 * to count enemies sorted nearest first, reusing internal lists between calls.
 */
using System.Collections.Generic;
using Firewall.Enemies;
using UnityEngine;
using Firewall.Player;

namespace Firewall.Combat
{
    public class TargetSelector : MonoBehaviour
    {
        [SerializeField] private EmberStats stats;
        [SerializeField, Min(0.02f)] private float searchInterval = 0.2f;

        private readonly List<EnemyController> candidates = new List<EnemyController>(64);
        private readonly List<float> candidateDist = new List<float>(64);

        private float timer;
        private EnemyController current;
        public EnemyController CurrentTarget
        {
            get
            {
                // The cached target can die or be disabled between timed searches, so reading it
                // triggers an immediate new search.
                if (current != null && (!current.IsAlive || !current.isActiveAndEnabled))
                {
                    current = null;
                    Search();
                }
                return current;
            }
        }
        public float Radius => stats != null ? stats.TargetRadius : 8f;

        private void Awake()
        {
            if (stats == null) stats = GetComponent<EmberStats>();
        }

        private void Update()
        {
            // The timer starts at zero, so the first Update searches at once.
            timer -= Time.deltaTime;
            if (timer > 0f) return;

            timer = searchInterval;
            Search();
        }

        private void Search()
        {
            current = null;
            float bestSqr = float.MaxValue;
            float r = Radius;
            Vector3 origin = transform.position;

            IReadOnlyList<EnemyController> list = EnemyRegistry.ActiveEnemies;
            for (int i = 0; i < list.Count; i++)
            {
                EnemyController enemy = list[i];
                if (!enemy.IsAlive) continue;

                float sqr = SqrDistanceXZ(origin, enemy.Position);
                // The range is measured to the enemy's edge: with radius 8 and body radius 1, a
                // centre up to 9 units away counts.
                float maxDist = r + enemy.BodyRadius;
                if (sqr > maxDist * maxDist) continue;

                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    current = enemy;
                }
            }
        }

        public int GetNearest(int count, List<EnemyController> results)
        {
            results.Clear();
            candidates.Clear();
            candidateDist.Clear();
            float r = Radius;
            Vector3 origin = transform.position;

            IReadOnlyList<EnemyController> list = EnemyRegistry.ActiveEnemies;
            for (int i = 0; i < list.Count; i++)
            {
                EnemyController enemy = list[i];
                if (!enemy.IsAlive) continue;

                float sqr = SqrDistanceXZ(origin, enemy.Position);
                float maxDist = r + enemy.BodyRadius;
                if (sqr > maxDist * maxDist) continue;

                // Walking back past larger distances keeps candidates sorted ascending, and equal
                // distances keep registry order.
                int insert = candidateDist.Count;
                while (insert > 0 && candidateDist[insert - 1] > sqr)
                    insert--;

                // Once the list holds count entries, an enemy farther than all of them gets insert
                // equal to count and is dropped; a count of 0 or less always yields an empty
                // result.
                if (insert < count)
                {
                    candidates.Insert(insert, enemy);
                    candidateDist.Insert(insert, sqr);

                    if (candidates.Count > count)
                    {
                        // Inserting into a full list pushes the farthest candidate to index count,
                        // which is removed to keep the length at count.
                        candidates.RemoveAt(count);
                        candidateDist.RemoveAt(count);
                    }
                }
            }

            results.AddRange(candidates);
            return results.Count;
        }

        /// <summary>
        /// Height is ignored, so enemies above or below the origin are ranked by horizontal
        /// distance alone.
        /// </summary>
        private static float SqrDistanceXZ(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.5f, 0.1f, 0.6f);
            Gizmos.DrawWireSphere(transform.position, Radius);
        }
    }
}
