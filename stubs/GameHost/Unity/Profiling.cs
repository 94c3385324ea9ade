// Stand-in for Unity.Profiling's recorders: the host has no profiler counters, so none are available and a recorder never records.
using System;
using System.Collections.Generic;
using Unity.Profiling.LowLevel.Unsafe;

namespace Unity.Profiling
{
    [Flags]
    public enum ProfilerRecorderOptions
    {
        StartImmediately = 1 << 1,
        SumAllSamplesInFrame = 1 << 3,
        WrapAroundWhenFull = 1 << 4
    }

    public partial struct ProfilerCategory
    {
        public string Name { get; }
    }

    public enum ProfilerMarkerDataUnit
    {
    }

    public partial struct ProfilerRecorder : IDisposable
    {
        // Only handles handed out by GetAvailable can be recorded; there are none.
        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity, ProfilerRecorderOptions options)
        {
            throw new ArgumentException("No profiler counter has this handle.", nameof(statHandle));
        }

        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;

        public void Dispose() { }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public partial struct ProfilerRecorderHandle
    {
        // Fills 'outRecorderHandleList' with the counters that can be recorded: none here.
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            if (outRecorderHandleList == null) throw new ArgumentNullException(nameof(outRecorderHandleList));
            outRecorderHandleList.Clear();
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            throw new ArgumentException("No profiler counter has this handle.", nameof(handle));
        }
    }

    public partial struct ProfilerRecorderDescription
    {
        public ProfilerCategory Category { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
        public string Name { get; }
    }
}
