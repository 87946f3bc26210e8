/*
 * Checks that DumpReport writes profiling.log in the working directory with one "name, count, ..."
 * line for each operation, where the count is the number of Start/Stop pairs, and that a Stop with
 * no matching Start after the dump throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class ProfilerTests
    {
        [Fact]
        public void DumpReportWritesALinePerOperation()
        {
            Profiler.Profiler.Start("read");
            Profiler.Profiler.Stop("read");
            Profiler.Profiler.Start("read");
            Profiler.Profiler.Stop("read");
            Profiler.Profiler.Start("seek");
            Profiler.Profiler.Stop("seek");
            Profiler.Profiler.DumpReport();
            string report = File.ReadAllText("profiling.log");
            // The leading newline anchors "read" at the start of a line. The count 2 comes from
            // the two Start/Stop pairs above.
            Assert.Contains("\nread, 2, ", report);
            Assert.Contains("\nseek, 1, ", report);
            Assert.Throws<KeyNotFoundException>(() => Profiler.Profiler.Stop("read"));
        }
    }
}
