/*
 * Periodically places a light-source pickup near the player during a run, keeping at most
 * maxActive alive. Update counts a timer down, skips while darkness is on, prunes pickups that
 * were destroyed or deactivated, and asks TryFindPoint for a spot in a ring around the player. A
 * found spot gets a pooled pickup initialised with the balance value.
 */
using System.Collections.Generic;
using Firewall.Core;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Редкие источники света в мире: точка ищется случайно в кольце вокруг игрока (до 20 попыток),
    /// в пределах арены, вне возвышенностей и без препятствий рядом.
    /// </summary>
    public class LightSourceSpawner : MonoBehaviour
    {
        [SerializeField] private Pickup lightSourcePrefab;
        [SerializeField] private Player.LightBalance balance;
        [SerializeField] [Min(1f)] private float interval = 50f;
        [Tooltip("Первый источник появляется через, с")]
        [SerializeField] [Min(0f)] private float firstDelay = 35f;
        [SerializeField] [Min(1)] private int maxActive = 2;
        [SerializeField] [Min(0f)] private float minDistance = 14f;
        [SerializeField] [Min(1f)] private float maxDistance = 30f;
        [Header("Арена")]
        [SerializeField] private Vector2 arenaHalfSize = new Vector2(62f, 62f);
        [SerializeField] private Vector2 arenaCenter = Vector2.zero;
        [Tooltip("Слои, на которых нельзя ставить источник (камни, деревья)")]
        [SerializeField] private LayerMask blockingMask;

        private float timer;
        private readonly List<Pickup> active = new List<Pickup>(4);

        private void Start()
        {
            // The first placement waits firstDelay; later ones wait interval.
            timer = firstDelay;
        }

        private void Update()
        {
            var gm = GameManager.Instance;
            if (gm == null || !gm.IsPlaying || gm.Player == null || lightSourcePrefab == null) return;
            // во время Тьмы источники не ставим
            if (MapEvents.IsDark) return;
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            // The timer resets even when the cap is reached or no point is found, so the next try
            // comes one interval later.
            timer = interval;

            // Inactive pickups are dropped from the count too, so ones deactivated in the scene no
            // longer block new placements.
            active.RemoveAll(p => p == null || !p.gameObject.activeInHierarchy);
            if (active.Count >= maxActive) return;
            if (TryFindPoint(gm.Player.position, out var point))
            {
                var p = ObjectPool.Instance.Get(lightSourcePrefab, point, Quaternion.identity);
                // Falls back to 25 when no balance asset is assigned.
                p.Init(PickupType.LightSource, balance != null ? balance.lightSource : 25f);
                active.Add(p);
            }
        }

        private bool TryFindPoint(Vector3 playerPos, out Vector3 point)
        {
            // Up to 20 random tries; if all fail, the method returns false with a default point.
            for (int i = 0; i < 20; i++)
            {
                float ang = Random.Range(0f, Mathf.PI * 2f);
                float dist = Random.Range(minDistance, maxDistance);
                var candidate = playerPos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist;
                // Keeps a 3 m margin: with half size 62 the point must lie within 59 of the centre
                // on each axis.
                if (Mathf.Abs(candidate.x - arenaCenter.x) > arenaHalfSize.x - 3f) continue;
                if (Mathf.Abs(candidate.z - arenaCenter.y) > arenaHalfSize.y - 3f) continue;
                if (Elevation.InsideFootprint(candidate, 2f)) continue;
                // The sphere sits 1.8 m up with radius 1.5, spanning y 0.3 to 3.3, so flat ground
                // at y = 0 does not block.
                if (blockingMask != 0 &&
                    Physics.CheckSphere(candidate + Vector3.up * 1.8f, 1.5f, blockingMask, QueryTriggerInteraction.Ignore)) continue;
                // Height is flattened to 0 whatever the player's y.
                point = new Vector3(candidate.x, 0f, candidate.z);
                return true;
            }
            point = default;
            return false;
        }
    }
}
