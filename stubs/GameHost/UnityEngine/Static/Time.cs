// Stand-in for UnityEngine's Time: a simulated clock that the host loop moves one frame at a time.
using System;

namespace UnityEngine
{
    public static partial class Time
    {
        static float fixedAccumulator;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float timeScale { get; set; } = 1f;

        // When above zero, each frame lasts exactly 1/captureFramerate seconds whatever the host asks.
        public static int captureFramerate { get; set; }

        // Moves the clock by one frame of the given real length: the scaled clocks move by it times timeScale
        // (at most maximumDeltaTime), and fixedTime moves in whole fixed steps up to the scaled time.
        internal static void Advance(float deltaTime)
        {
            float step = captureFramerate > 0 ? 1f / captureFramerate : deltaTime;
            step = Math.Min(Math.Max(step, 0f), maximumDeltaTime);
            unscaledDeltaTime = step;
            unscaledTime += step;
            realtimeSinceStartup += step;
            Time.deltaTime = step * timeScale;
            time += Time.deltaTime;
            fixedAccumulator += Time.deltaTime;
            // A little slack so that frames exactly one fixed step long always take one step.
            while (fixedDeltaTime > 0f && fixedAccumulator >= fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= fixedDeltaTime;
                fixedTime += fixedDeltaTime;
            }
            frameCount++;
        }
    }
}
