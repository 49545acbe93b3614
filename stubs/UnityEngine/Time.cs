// Stand-in for Unity's Time, written for this project: the clocks advance only in
// FrameLoop.Step, by the delta the host passes, so a run is deterministic for a given sequence
// of steps (the host steps in real time, so the clocks follow the wall clock there).
using System;

namespace UnityEngine
{
    public static class Time
    {
        // Kept in double so that long runs do not lose precision; Unity exposes floats.
        private static double s_Time;
        private static double s_UnscaledTime;
        private static float s_TimeScale = 1f;

        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        public static float time
        {
            get { return (float)s_Time; }
        }

        public static double timeAsDouble
        {
            get { return s_Time; }
        }

        public static float unscaledTime
        {
            get { return (float)s_UnscaledTime; }
        }

        // Real time since start-up is the unscaled time the frame loop has run.
        public static float realtimeSinceStartup
        {
            get { return (float)s_UnscaledTime; }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set
            {
                if (value < 0f || float.IsNaN(value))
                {
                    Console.Error.WriteLine("Time.timeScale is out of range. The value must be a positive number.");
                    return;
                }
                s_TimeScale = value;
            }
        }

        internal static void Advance(float dt)
        {
            if (dt < 0f || float.IsNaN(dt)) dt = 0f;
            frameCount++;
            unscaledDeltaTime = dt;
            float deltaTime = dt * s_TimeScale;
            s_UnscaledTime += dt;
            s_Time += deltaTime;
        }
    }
}
