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

        public Vector3 center => c;
        public Vector3 min => c - e;
        public Vector3 max => c + e;
    }

    [Serializable]
    public struct Rect
    {
        private float rx, ry, rw, rh;

        /// <summary>
        /// Internal here, whereas Unity's Rect(x, y, width, height) constructor is public, so code
        /// outside this assembly cannot build a Rect.
        /// </summary>
        internal Rect(float x, float y, float width, float height)
        {
            rx = x;
            ry = y;
            rw = width;
            rh = height;
        }

        public float width => rw;
        public float height => rh;
        public Vector2 size => new Vector2(rw, rh);
        public Vector2 center => new Vector2(rx + rw / 2f, ry + rh / 2f);
        public float xMin => rx;
        public float yMin => ry;
        public float xMax => rx + rw;
        public float yMax => ry + rh;

        public static bool operator ==(Rect a, Rect b) => a.rx == b.rx && a.ry == b.ry && a.rw == b.rw && a.rh == b.rh;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object o) => o is Rect r && this == r;
        public override int GetHashCode() => HashCode.Combine(rx, ry, rw, rh);
    }
}
