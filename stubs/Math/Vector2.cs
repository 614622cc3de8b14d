// Stand-in for the Unity engine: 2D vector. Not the engine.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 right => new Vector2(1f, 0f);

        public float sqrMagnitude => x * x + y * y;

        public Vector2 normalized
        {
            get
            {
                float m = (float)Math.Sqrt(sqrMagnitude);
                return m > 1e-5f ? new Vector2(x / m, y / m) : zero;
            }
        }

        /// <summary>
        /// Unity's Vector2 also has +, binary -, / and magnitude; this stub has only these
        /// operators.
        /// </summary>
        public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
        public static Vector2 operator -(Vector2 v) => new Vector2(-v.x, -v.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }
}
