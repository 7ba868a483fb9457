// Stand-in for the Unity engine: Time, advanced by Engine.Step on a fixed step.
namespace UnityEngine
{
    public static class Time
    {
        static float scale = 1f;

        /// <summary>Scaled seconds since the start, at the beginning of this frame.</summary>
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        internal static float realtimeSinceStartup { get { return unscaledTime; } }

        public static float timeSinceLevelLoad { get { return time - levelLoadTime; } }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static int frameCount { get; set; }

        public static float timeScale
        {
            get { return scale; }
            set { scale = value < 0f ? 0f : value; }
        }

        internal static float levelLoadTime;

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = unscaledDeltaTime = levelLoadTime = 0f;
            frameCount = 0;
            scale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }
}
