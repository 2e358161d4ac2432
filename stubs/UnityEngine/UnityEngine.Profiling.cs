// Stand-in for UnityEngine.Profiling.Profiler: holds its switches, records nothing (Airmen build without Unity).
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled, enableBinaryLog;
        public static string logFile = "";
    }
}
