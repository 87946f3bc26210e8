/*
 * Times named operations with a performance counter, summing each Start/Stop pair's elapsed ticks
 * and call count per name, then writes a comma-separated summary to profiling.log. Start and Stop
 * share one map of pending starts, so a name must be stopped before it is started again.
 */
using System.Collections.Generic;
using ATADevices;
using System.IO;


namespace Profiler
{
    public static class Profiler
    {
        static Dictionary<string, long> samples = new Dictionary<string, long>();
        static Dictionary<string, long> samplesTimes = new Dictionary<string, long>();
        static Dictionary<string, long> currentOparations = new Dictionary<string, long>();


        public static void Start(string op)
        {
            // Add throws if this name is already running.
            currentOparations.Add(op, Timers.GetPerformanceCounter());
        }
        public static void Stop(string op)
        {
            if (samples.ContainsKey(op))
            {
                // Stopping a name that was never started throws here.
                samples[op] += Timers.GetPerformanceCounter() - currentOparations[op];
                samplesTimes[op]++;
            }
            else
            {
                samples.Add(op, Timers.GetPerformanceCounter() - currentOparations[op]);
                samplesTimes.Add(op, 1);
            }
            currentOparations.Remove(op);
        }
        public static void DumpReport()
        {
            StreamWriter sw = new StreamWriter("profiling.log");
            sw.WriteLine("Operations, TimesCalled, Total in Ticks, Avg in Tick, Total in Ms, Avg in Ms");
            long ticksPerSecond = 0;
            Timers.QueryPerformanceFrequency(ref ticksPerSecond);

            foreach (string key in samples.Keys)
            {
                // All division is on integers, so fractions are dropped; at 10,000,000 ticks per
                // second, one millisecond is 10,000 ticks.
                sw.WriteLine("{0}, {1}, {2}, {3}, {4}ms, {5}ms", key, samplesTimes[key], samples[key], samples[key] / samplesTimes[key], samples[key] / (ticksPerSecond / 1000), (samples[key] / samplesTimes[key]) / (ticksPerSecond / 1000));
            }

            sw.Close();
        }
    }
}
