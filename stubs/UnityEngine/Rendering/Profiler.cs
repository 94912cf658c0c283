// A plain stand-in for Unity's Profiler memory counters and GarbageCollector, written for this game so it runs as a .NET program.
// The counters report the .NET runtime's own memory figures.
using System;
using System.Runtime;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        // The managed heap as the runtime has it: its size and the part in use.
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);

        // Memory the process has in use and has reserved from the system.
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet;
        public static long GetTotalReservedMemoryLong() => System.Diagnostics.Process.GetCurrentProcess().VirtualMemorySize64;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        // The runtime collects in the background (concurrently) unless run in batch latency mode.
        public static bool isIncremental => GCSettings.LatencyMode != GCLatencyMode.Batch;
    }
}
