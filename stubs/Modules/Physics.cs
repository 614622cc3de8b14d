// Stand-in for the Unity engine: colliders as world-space boxes, Rigidbody moved by its velocity, box-based queries. Not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();
        public bool enabled = true;

        public Collider() => All.Add(this);

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space box around the shape, from the transform's position, rotation and scale.</summary>
        public Bounds bounds
        {
            get
            {
                Shape(out Vector3 center, out Vector3 half);
                Vector3 c = transform.TransformPoint(center);
                Vector3 ax = transform.TransformPoint(center + new Vector3(half.x, 0f, 0f)) - c;
                Vector3 ay = transform.TransformPoint(center + new Vector3(0f, half.y, 0f)) - c;
                Vector3 az = transform.TransformPoint(center + new Vector3(0f, 0f, half.z)) - c;
                Vector3 e = this is SphereCollider
                    ? Vector3.one * Mathf.Max(ax.magnitude, Mathf.Max(ay.magnitude, az.magnitude))
                    : new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                        Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(c, e * 2f);
            }
        }

        internal virtual void Shape(out Vector3 center, out Vector3 half) => center = half = Vector3.zero;

        /// <summary>Live, enabled colliders of active objects on the mask's layers (the scenes hold no triggers).</summary>
        internal static List<Collider> Live(int mask)
        {
            All.RemoveAll(c => c == null);
            return All.FindAll(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override void Shape(out Vector3 c, out Vector3 half)
        {
            c = center;
            half = Vector3.one * radius;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override void Shape(out Vector3 c, out Vector3 half)
        {
            c = center;
            half = size * 0.5f;
        }
    }

    public sealed class Rigidbody : Component
    {
        private static readonly List<Rigidbody> All = new List<Rigidbody>();
        public Vector3 linearVelocity;
        public bool isKinematic;

        public Rigidbody() => All.Add(this);

        public Vector3 position
        {
            // In this stub, setting position moves the transform at once. In Unity, a
            // non-kinematic body's transform follows only after the next physics step.
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>Called by the Engine after each FixedUpdate step: moves every live, active, non-kinematic body.</summary>
        internal static void StepAll(float dt)
        {
            // In this stub, only velocity moves a body. Unity would also apply gravity, drag and
            // collision response, so there a non-kinematic body falls by default.
            All.RemoveAll(r => r == null);
            foreach (Rigidbody r in All.ToArray())
                if (r != null && !r.isKinematic && r.gameObject != null && r.gameObject.activeInHierarchy)
                    r.position += r.linearVelocity * dt;
        }
    }

    public struct ContactPoint
    {
        public Vector3 normal;
    }

    public class Collision
    {
        private readonly ContactPoint[] contacts;

        internal Collision(GameObject gameObject, params ContactPoint[] contacts)
        {
            this.gameObject = gameObject;
            this.contacts = contacts;
        }

        public GameObject gameObject { get; }
        public int contactCount => contacts.Length;

        public ContactPoint GetContact(int index) => contacts[index];
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    /// <summary>Queries test the bounds of colliders: no meshes, no collision response.</summary>
    public static class Physics
    {
        public static bool queriesHitBackfaces { get; set; }

        /// <summary>
        /// The body is empty here, unlike Unity, which stops the physics engine from colliding the
        /// two layers.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
        }

        /// <summary>
        /// The body is empty here, unlike Unity, which pushes pending Transform changes to the
        /// physics engine. In this stub the queries read transforms when they are called.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// In this stub the triggers argument is ignored. In Unity it decides whether trigger
        /// colliders can be hit.
        /// </summary>
        public static bool CheckSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Collider.Live(layerMask))
            {
                Bounds b = c.bounds;
                if ((Closest(b, position) - position).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask,
            QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            float length = d.magnitude;
            if (length < 1e-5f) return CheckSphere(start, radius, layerMask, triggers);
            foreach (Collider c in Collider.Live(layerMask))
                if (Slab(c.bounds, radius, start, d / length, out float enter, out float exit, out _) && exit >= 0f && enter <= length)
                    return true;
            return false;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            // In Unity, queriesHitBackfaces only concerns mesh colliders. Here, when it is true, a
            // ray starting inside a box hits that box at its exit distance with normal -direction.
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queriesHitBackfaces);
        }

        /// <summary>Colliders the sphere overlaps at the start are not hit.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, false);
        }

        /// <summary>All hits, unsorted; a collider overlapped at the start has distance 0 and normal -direction.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance, int layerMask, QueryTriggerInteraction triggers = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            int n = 0;
            foreach (Collider c in Collider.Live(layerMask))
            {
                Bounds b = c.bounds;
                if (n == results.Length || !Slab(b, radius, origin, d, out float enter, out float exit, out Vector3 normal)
                    || exit < 0f || enter > maxDistance) continue;
                results[n++] = enter <= 0f
                    ? new RaycastHit { collider = c, normal = -d }
                    : new RaycastHit { collider = c, distance = enter, normal = normal, point = Closest(b, origin + d * enter) };
            }
            return n;
        }

        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance, int layerMask, bool fromInside)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Collider.Live(layerMask))
            {
                Bounds b = c.bounds;
                if (!Slab(b, radius, origin, d, out float enter, out float exit, out Vector3 normal) || exit < 0f) continue;
                float t = enter >= 0f ? enter : fromInside ? exit : -1f;
                if (t < 0f || t > best) continue;
                best = t;
                hitInfo = new RaycastHit { collider = c, distance = t, normal = enter >= 0f ? normal : -d,
                    point = Closest(b, origin + d * t) };
            }
            return hitInfo.collider != null;
        }

        private static Vector3 Closest(Bounds b, Vector3 p)
        {
            Vector3 lo = b.min, hi = b.max;
            return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        /// <summary>Ray (unit d) against the box grown by r: entry and exit distances and the entry face normal.</summary>
        private static bool Slab(Bounds b, float r, Vector3 o, Vector3 d, out float enter, out float exit, out Vector3 normal)
        {
            Vector3 lo = b.min, hi = b.max;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, los = { lo.x - r, lo.y - r, lo.z - r }, his = { hi.x + r, hi.y + r, hi.z + r };
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-8f)
                {
                    if (os[i] < los[i] || os[i] > his[i]) return false;
                    continue;
                }
                float t1 = (los[i] - os[i]) / ds[i], t2 = (his[i] - os[i]) / ds[i];
                if (Math.Min(t1, t2) > enter)
                {
                    enter = Math.Min(t1, t2);
                    normal = new Vector3(i == 0 ? -Math.Sign(ds[i]) : 0f, i == 1 ? -Math.Sign(ds[i]) : 0f, i == 2 ? -Math.Sign(ds[i]) : 0f);
                }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit;
        }
    }
}
