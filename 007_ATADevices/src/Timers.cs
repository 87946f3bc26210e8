using System;
using System.Diagnostics;

namespace ATADevices
{
    /// <summary>
    /// A high-resolution counter and its frequency in ticks per second.
    /// </summary>
    public static class Timers
    {
        public static long GetPerformanceCounter()
        {
            return Stopwatch.GetTimestamp();
        }

        public static bool QueryPerformanceFrequency(ref long frequency)
        {
            frequency = Stopwatch.Frequency;
            return true;
        }
    }
}
