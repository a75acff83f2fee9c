// Stand-in for UnityEngine.Screen, Resolution and Cursor (Unity is not here): a 1920x1080 screen at 96 dpi
// unless the host calls Screen.SetResolution; the screen is the window, so currentResolution follows it.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRate + "Hz";
        }
    }

    public static class Screen
    {
        static int screenWidth = 1920;
        static int screenHeight = 1080;
        static FullScreenMode mode = FullScreenMode.FullScreenWindow;

        public static int width { get { return screenWidth; } }

        public static int height { get { return screenHeight; } }

        /// <summary>
        /// Always 96 here, whatever the display; Unity reports the display's own dpi.
        /// </summary>
        public static float dpi { get { return 96f; } }

        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;

        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

        public static bool fullScreen
        {
            get { return mode != FullScreenMode.Windowed; }
            set { mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
        }

        public static FullScreenMode fullScreenMode
        {
            get { return mode; }
            set { mode = value; }
        }

        public static Resolution currentResolution
        {
            get { return new Resolution { width = screenWidth, height = screenHeight, refreshRate = 60 }; }
        }

        public static Rect safeArea
        {
            // Always the whole screen here; on phones with notches or rounded corners, Unity gives
            // a smaller rect.
            get { return new Rect(0f, 0f, screenWidth, screenHeight); }
        }

        /// <summary>Sets the screen size (the host calls this too, to play a smaller or larger screen).</summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size shows at once here; in Unity, a resolution switch takes effect only
            // after the current frame ends.
            if (width > 0) screenWidth = width;
            if (height > 0) screenHeight = height;
            mode = fullscreenMode;
        }

        // For Host.Reset().
        internal static void ResetState()
        {
            screenWidth = 1920;
            screenHeight = 1080;
            mode = FullScreenMode.FullScreenWindow;
            orientation = ScreenOrientation.LandscapeLeft;
            sleepTimeout = SleepTimeout.SystemSetting;
        }
    }

    public sealed class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        // For Host.Reset().
        internal static void ResetState()
        {
            visible = true;
            lockState = CursorLockMode.None;
        }
    }
}
