using System.Collections.Generic;
using UnityEngine;

namespace Firewall.Systems
{
    /// <summary>
    /// Вертикаль: проходимые коллайдеры (слой walkableMask) + аннотированные
    /// пандусы и отпечатки скал. Персонаж ходит по XZ, а высота следует
    /// за поверхностью под ногами — для игрока и ИИ душ.
    /// </summary>
    public class Elevation : MonoBehaviour
    {
        /// <summary>Пандус: path — снизу вверх, мировыми координатами;
        /// плато — центр и радиус верхней площадки.</summary>
        [System.Serializable]
        public class Ramp
        {
            [Tooltip("Точки пути снизу вверх (мировые координаты)")]
            public Vector3[] path;
            public Vector3 plateauCenter;
            public float plateauRadius;
        }

        public static Elevation Instance { get; private set; }

        [SerializeField] private List<Ramp> ramps = new();
        [Tooltip("Скалы: (x, z, радиус) — внутри нельзя появляться")]
        [SerializeField] private List<Vector4> footprints = new();

        [Header("Вертикаль")]
        [Tooltip("Насколько выше текущей высоты ищем поверхность (подъём по пандусу)")]
        [SerializeField, Min(0.1f)] private float stepUp = 1.2f;
        [SerializeField, Min(1f)] private float gravity = 28f;
        [SerializeField, Min(1f)] private float followGain = 18f;
        [SerializeField] private LayerMask walkableMask;

        public List<Ramp> Ramps => ramps;
        public List<Vector4> Footprints => footprints;
        /// <summary>Слои проходимых поверхностей.</summary>
        public LayerMask WalkableMask { get => walkableMask; set => walkableMask = value; }

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>Высота поверхности под точкой (0 без поверхности / без Elevation).
        /// Луч идёт вниз с высоты stepUp над точкой.</summary>
        public static float SampleHeight(Vector3 pos)
        {
            var e = Instance;
            if (e == null || e.walkableMask.value == 0) return 0f;
            var from = new Vector3(pos.x, pos.y + e.stepUp, pos.z);
            // The ray reaches stepUp + 12 m down, so surfaces more than 12 m below the point are
            // not found and read as height 0.
            if (Physics.Raycast(from, Vector3.down, out var h, e.stepUp + 12f, e.walkableMask,
                                QueryTriggerInteraction.Ignore))
                return Mathf.Max(0f, h.point.y);
            return 0f;
        }

        /// <summary>
        /// Вертикальная скорость следования за поверхностью под ногами, Y/сек.
        ///   поверхность выше или рядом → подтягивание к ней (не быстрее 12 м/с)
        ///   поверхность ниже          → падение с ускорением, без проскока сквозь пол
        /// fallSpeed — состояние вызывающего, сбрасывается на земле.
        /// </summary>
        public static float VerticalVelocity(Vector3 pos, ref float fallSpeed, float dt)
        {
            if (dt <= 0f) return 0f;
            float floor = SampleHeight(pos);
            float cur = pos.y;
            var ex = Instance;
            float grav = ex != null ? ex.gravity : 28f;
            float gain = ex != null ? ex.followGain : 18f;
            // A 0.08 m tolerance treats a floor slightly below as contact, so walking down gentle
            // slopes follows the surface instead of starting a fall.
            if (floor >= cur - 0.08f)
            {
                fallSpeed = 0f;
                // Proportional follow: a floor 0.5 m above with gain 18 gives 9 m/s, and anything
                // over 0.67 m away is capped at 12 m/s.
                return Mathf.Clamp((floor - cur) * gain, -12f, 12f);
            }
            fallSpeed += grav * dt;
            // Limiting to (cur - floor)/dt makes the step land exactly on the floor instead of
            // passing through it in one frame.
            return -Mathf.Min(fallSpeed, (cur - floor) / dt);
        }

        /// <summary>
        /// Падающего над отпечатком скалы (при y &gt;= 0.2) отталкивает
        /// наружу от её центра.
        /// </summary>
        public static Vector3 FallPush(Vector3 pos, float fallSpeed)
        {
            var e = Instance;
            if (e == null || fallSpeed <= 0f) return Vector3.zero;
            foreach (var f in e.footprints)
            {
                float dx = pos.x - f.x, dz = pos.z - f.y;
                float d2 = dx * dx + dz * dz;
                if (d2 <= f.z * f.z && pos.y >= 0.2f)
                {
                    float d = Mathf.Sqrt(d2);
                    // A point almost exactly at the centre has no defined outward direction, so no
                    // push is applied.
                    return d > 0.01f ? new Vector3(dx / d, 0f, dz / d) * 3.5f : Vector3.zero;
                }
            }
            return Vector3.zero;
        }

        /// <summary>Есть ли проходимая поверхность над точкой выше, чем на 1 м
        /// (точка под пандусом или под комнатой верхнего яруса).</summary>
        public static bool IsUnderSurface(Vector3 p)
        {
            var e = Instance;
            if (e == null || e.walkableMask.value == 0) return false;
            // поверхности смотрят нормалями вверх — луч снизу должен попадать в обратные грани
            bool hitBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            // Starting 0.3 m up skips the surface the point stands on; a hit must still be over 1
            // m above to count.
            bool above = Physics.Raycast(p + Vector3.up * 0.3f, Vector3.up, out var h, 30f,
                                         e.walkableMask, QueryTriggerInteraction.Ignore)
                         && h.point.y > p.y + 1f;
            Physics.queriesHitBackfaces = hitBackfaces;
            return above;
        }

        /// <summary>Внутри ли точка отпечатка скалы (с запасом).</summary>
        public static bool InsideFootprint(Vector3 p, float margin)
        {
            var e = Instance;
            if (e == null) return false;
            foreach (var f in e.footprints)
            {
                float dx = p.x - f.x, dz = p.z - f.y, m = f.z + margin;
                if (dx * dx + dz * dz < m * m) return true;
            }
            return false;
        }

        /// <summary>Ближайшая по горизонтали точка за пределами отпечатка (+ запас).</summary>
        public static Vector3 PushOutOfFootprints(Vector3 p, float margin)
        {
            var e = Instance;
            if (e == null) return p;
            foreach (var f in e.footprints)
            {
                float dx = p.x - f.x, dz = p.z - f.y, m = f.z + margin;
                float d2 = dx * dx + dz * dz;
                if (d2 >= m * m) continue;
                float d = Mathf.Sqrt(d2);
                // At the exact centre the point is pushed along +X. Footprints are handled in
                // order, so pushing out of one can move the point into a later one.
                var dir = d > 0.01f ? new Vector2(dx / d, dz / d) : Vector2.right;
                p.x = f.x + dir.x * m;
                p.z = f.y + dir.y * m;
            }
            return p;
        }

        /// <summary>
        /// Промежуточная цель для ИИ с учётом высоты: цель заметно ниже — идём прямо;
        /// уже на пандусе — к следующему узлу вверх; с земли к цели выше —
        /// к низу пандуса, ведущего на ближайшее к цели плато.
        /// </summary>
        public static Vector3 PathGoal(Vector3 from, Vector3 target)
        {
            var e = Instance;
            float dy = target.y - from.y;
            // A target clearly below is reached by walking straight and falling off edges.
            if (e == null || e.ramps.Count == 0 || dy < -0.3f) return target;

            // уже поднялись над землёй: ведём по ближайшему пандусу дальше вверх
            if (from.y >= 0.3f)
            {
                foreach (var r in e.ramps)
                {
                    if (r.path == null || r.path.Length < 3) continue;
                    int near = Nearest(r.path, from, out var sq);
                    // Skips ramps more than 2.5 m away, and the top node, which has no next node.
                    if (sq >= 2.5f * 2.5f || near >= r.path.Length - 1) continue;
                    // далёкий узел выше нас — сначала к нему, иначе к следующему
                    if (dy > 0.05f)
                        return sq > 1f * 1f && r.path[near].y > from.y + 0.1f
                            ? r.path[near] : r.path[near + 1];
                }
                return target;
            }

            // с земли: небольшой перепад — идём прямо, иначе к пандусу нужного плато
            if (dy < 0.6f) return target;
            Ramp best = null;
            float b = float.MaxValue;
            foreach (var r in e.ramps)
            {
                if (r.path == null || r.path.Length < 3) continue;
                // Distance is reduced by the plateau radius squared, so a large plateau can win
                // over a closer small one.
                float d = FlatSqr(r.plateauCenter, target) - r.plateauRadius * r.plateauRadius;
                if (d < b) { b = d; best = r; }
            }
            if (best == null) return target;
            var p = best.path;
            // Once near the second node, aim at the third so the climb continues up the ramp.
            if (FlatSqr(from, p[1]) < 1.4f * 1.4f) return p[2];
            // Far from both of the first two nodes, go to the bottom of the ramp; between them, go
            // to the second node.
            return (FlatSqr(from, p[0]) > 1.8f * 1.8f && FlatSqr(from, p[1]) > 1.8f * 1.8f)
                ? p[0] : p[1];
        }

        private static int Nearest(Vector3[] path, Vector3 from, out float sqrDist)
        {
            int best = 0;
            sqrDist = float.MaxValue;
            for (int i = 0; i < path.Length; i++)
            {
                float d = (path[i] - from).sqrMagnitude;
                if (d < sqrDist) { sqrDist = d; best = i; }
            }
            return best;
        }
        private static float FlatSqr(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
}
