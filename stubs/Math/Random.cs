// Stand-in for the Unity engine: random numbers over a seedable generator (seed 0 until InitState). Not the engine.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static System.Random rng = new System.Random(0);

        internal static void InitState(int seed) => rng = new System.Random(seed);

        public static float value => (float)rng.NextDouble();

        public static float Range(float min, float max) => min + (max - min) * value;

        /// <summary>An int in [min, max); min when max is not above min.</summary>
        public static int Range(int min, int max) => max > min ? min + rng.Next(max - min) : min;

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = rng.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * r), (float)(Math.Sin(angle) * r));
            }
        }
    }
}
