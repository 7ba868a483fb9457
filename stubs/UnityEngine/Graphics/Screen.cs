// Stand-in for the Unity engine: the screen (a fixed window size until changed) and the cursor.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width;
        public int height;

        public override string ToString() { return width + " x " + height; }
    }

    /// <summary>The window: 1280 x 720 until SetResolution changes it.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1280;

        public static int height { get; private set; } = 720;

        public static bool fullScreen { get; set; } = true;

        /// <summary>
        /// This stub always gives the same three sizes, while Unity lists the resolutions the
        /// display supports.
        /// </summary>
        public static Resolution[] resolutions { get; } =
        {
            new Resolution { width = 640, height = 360 },
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }
}
