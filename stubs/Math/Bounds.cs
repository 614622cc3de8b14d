// Stand-in for the Unity engine: axis-aligned box and 2D rectangle. Not the engine.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        private Vector3 c;
        private Vector3 e;

        public Bounds(Vector3 center, Vector3 size)
        {
            c = center;
            e = size * 0.5f;
        }

        public Vector3 center { get => c; set => c = value; }
        public Vector3 min => c - e;

        public Vector3 max
        {
            get => c + e;
            set
            {
                Vector3 lo = min;
                c = (lo + value) * 0.5f;
                e = (value - lo) * 0.5f;
            }
        }
    }

    [Serializable]
    public struct Rect
    {
        private float rx, ry, rw, rh;

        public Rect(float x, float y, float width, float height)
        {
            rx = x;
            ry = y;
            rw = width;
            rh = height;
        }

        public float width { get => rw; set => rw = value; }
        public float height { get => rh; set => rh = value; }
        public Vector2 size { get => new Vector2(rw, rh); set { rw = value.x; rh = value.y; } }
        public Vector2 center
        {
            get => new Vector2(rx + rw / 2f, ry + rh / 2f);
            set { rx = value.x - rw / 2f; ry = value.y - rh / 2f; }
        }
        public float xMin { get => rx; set { rw += rx - value; rx = value; } }
        public float yMin { get => ry; set { rh += ry - value; ry = value; } }
        public float xMax { get => rx + rw; set => rw = value - rx; }
        public float yMax { get => ry + rh; set => rh = value - ry; }

        public static bool operator ==(Rect a, Rect b) => a.rx == b.rx && a.ry == b.ry && a.rw == b.rw && a.rh == b.rh;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(rx, ry, rw, rh);
    }
}
