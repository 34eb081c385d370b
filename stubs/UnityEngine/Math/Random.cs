// Stand-in for Unity (not Unity's code): random numbers, seeded from UNITY_RANDOM_SEED when set. See README.
using System;

namespace UnityEngine
{
    public static class Random
    {
        static System.Random rng = new System.Random(
            int.TryParse(Environment.GetEnvironmentVariable("UNITY_RANDOM_SEED"), out int s) ? s : Environment.TickCount);

        /// <summary>
        /// Unity's Random uses its own xorshift generator, so InitState with the same seed yields a
        /// different sequence here than in Unity, because this stub wraps System.Random.
        /// </summary>
        public static void InitState(int seed) => rng = new System.Random(seed);

        public static float value => (float)(rng.Next(0, (1 << 24) + 1) / (double)(1 << 24));

        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max > min ? rng.Next(min, max) : min;

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = (float)rng.NextDouble() * 2f * MathF.PI, r = MathF.Sqrt((float)rng.NextDouble());
                return new Vector2(MathF.Cos(angle) * r, MathF.Sin(angle) * r);
            }
        }
    }
}
