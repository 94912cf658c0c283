// A plain stand-in for Unity's Time, written for this game so it runs as a .NET program.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        static double s_LastFrameReal = -1;
        static double s_SimulatedReal;
        static float s_TimeScale = 1f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }
        // With a simulated frame time the clocks are simulated too, so "real" waits follow the frames.
        static double Real => StandIn.SimulatedFrameTime > 0f ? s_SimulatedReal : s_Clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)Real;
        public static double realtimeSinceStartupAsDouble => Real;


        internal static void BeginFrame()
        {
            if (StandIn.SimulatedFrameTime > 0f) s_SimulatedReal += StandIn.SimulatedFrameTime;
            double now = Real;
            // The first frame counts as one ordinary frame, not the time the start took.
            double dt = s_LastFrameReal < 0 ? (StandIn.SimulatedFrameTime > 0f ? StandIn.SimulatedFrameTime : 0.02) : now - s_LastFrameReal;
            s_LastFrameReal = now;
            if (dt > maximumDeltaTime) dt = maximumDeltaTime;
            if (dt < 0) dt = 0;
            frameCount++;
            unscaledDeltaTime = (float)dt;
            unscaledTime += (float)dt;
            deltaTime = (float)dt * s_TimeScale;
            time += deltaTime;
        }

        internal static void ResetAll()
        {
            // The clocks run on, as in one process: the game's own statics hold deadlines on them.
            deltaTime = 0; unscaledDeltaTime = 0; frameCount = 0;
            s_TimeScale = 1f; s_LastFrameReal = -1;
            fixedDeltaTime = 0.02f; maximumDeltaTime = 1f / 3f;
        }
    }
}
