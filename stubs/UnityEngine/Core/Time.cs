// Stand-in for UnityEngine.Time (Unity is not here): the clock of the host's player loop, which advances by
// Host.deltaTime each frame (real time too, so that a test can wait for WaitForSecondsRealtime).
namespace UnityEngine
{
    /// <summary>
    /// Unity's Time also has members such as smoothDeltaTime, maximumDeltaTime, inFixedTimeStep and
    /// the double-precision timeAsDouble, which this stub lacks.
    /// </summary>
    public static class Time
    {
        internal static float s_Time;
        internal static float s_UnscaledTime;
        internal static float s_FixedTime;
        internal static float s_Realtime;
        internal static float s_LevelLoadTime;
        internal static int s_FrameCount;
        internal static bool s_InFixedStep;
        static float s_TimeScale = 1f;
        static float s_FixedDeltaTime = 0.02f;

        internal static void ResetClock()
        {
            s_Time = s_UnscaledTime = s_FixedTime = s_Realtime = s_LevelLoadTime = 0f;
            s_FrameCount = 0;
            s_InFixedStep = false;
            s_TimeScale = 1f;
            s_FixedDeltaTime = 0.02f;
        }

        public static float time => s_InFixedStep ? s_FixedTime : s_Time;

        public static float deltaTime => s_InFixedStep ? s_FixedDeltaTime : Host.deltaTime * s_TimeScale;

        public static float unscaledDeltaTime => Host.deltaTime;

        public static float unscaledTime => s_UnscaledTime;

        public static float fixedTime => s_FixedTime;

        public static float fixedDeltaTime
        {
            get { return s_FixedDeltaTime; }
            set { s_FixedDeltaTime = Mathf.Max(value, 0.0001f); }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set { s_TimeScale = Mathf.Max(0f, value); }
        }

        public static int frameCount => s_FrameCount;

        public static float realtimeSinceStartup => s_Realtime;

        public static float timeSinceLevelLoad => s_Time - s_LevelLoadTime;
    }
}
