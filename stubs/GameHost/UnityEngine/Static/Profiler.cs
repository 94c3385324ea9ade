// Stand-in for UnityEngine.Profiling's Profiler: there is no profiler and no native memory behind objects here.
namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static bool supported => false;

        // Native bytes held by the object: stand-in objects hold none.
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }
}
