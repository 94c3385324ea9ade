// Stand-in for UnityEngine's FrameTiming and FrameTimingManager: nothing is presented here, so no frame timings are ever captured.
using System;

namespace UnityEngine
{
    public partial struct FrameTiming
    {
        public ulong cpuTimePresentCalled;
        public double cpuFrameTime;
        public double gpuFrameTime;
    }

    public static partial class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }

        // Copies the latest captured timings into 'timings' and returns how many; there are none.
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            if (timings == null) throw new ArgumentNullException(nameof(timings));
            return 0;
        }
    }
}
