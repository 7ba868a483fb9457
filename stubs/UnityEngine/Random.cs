// Stand-in for the Unity engine: Random (seeded the same at every start so a run repeats).
namespace UnityEngine
{
    public static class Random
    {
        static System.Random generator = new System.Random(0);

        /// <summary>Restarts the sequence from the seed.</summary>
        internal static void InitState(int seed) { generator = new System.Random(seed); }

        /// <summary>A float in [min, max].</summary>
        public static float Range(float min, float max) { return min + (float)generator.NextDouble() * (max - min); }

        /// <summary>An int in [min, max); min when max &lt;= min.</summary>
        public static int Range(int min, int max) { return max <= min ? min : generator.Next(min, max); }
    }
}
