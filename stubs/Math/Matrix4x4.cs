// Stand-in for the Unity engine: 4x4 matrix (mRC = row R, column C; column vectors). Not the engine.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4
    {
        /// <summary>
        /// Private here, while Unity's m00 to m33 fields are public, so callers cannot read or set
        /// entries; only identity, TRS and * build matrices.
        /// </summary>
        private float m00, m01, m02, m03;
        private float m10, m11, m12, m13;
        private float m20, m21, m22, m23;
        private float m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        /// <summary>
        /// Private and read-only here; Unity's [row, column] indexer is public and has a setter.
        /// </summary>
        private float this[int row, int col]
        {
            get => col switch
            {
                0 => row switch { 0 => m00, 1 => m10, 2 => m20, _ => m30 },
                1 => row switch { 0 => m01, 1 => m11, 2 => m21, _ => m31 },
                2 => row switch { 0 => m02, 1 => m12, 2 => m22, _ => m32 },
                _ => row switch { 0 => m03, 1 => m13, 2 => m23, _ => m33 },
            };
        }

        /// <summary>Translation, then rotation, then scale: M * p = t + r * (s * p).</summary>
        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
        {
            Vector3 x = r * Vector3.right * s.x, y = r * Vector3.up * s.y, z = r * Vector3.forward * s.z;
            return new Matrix4x4
            {
                m00 = x.x, m01 = y.x, m02 = z.x, m03 = t.x,
                m10 = x.y, m11 = y.y, m12 = z.y, m13 = t.y,
                m20 = x.z, m21 = y.z, m22 = z.z, m23 = t.z,
                m33 = 1f,
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] m = new float[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    m[r * 4 + c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
                }
            }
            return new Matrix4x4
            {
                m00 = m[0], m01 = m[1], m02 = m[2], m03 = m[3],
                m10 = m[4], m11 = m[5], m12 = m[6], m13 = m[7],
                m20 = m[8], m21 = m[9], m22 = m[10], m23 = m[11],
                m30 = m[12], m31 = m[13], m32 = m[14], m33 = m[15],
            };
        }
    }
}
