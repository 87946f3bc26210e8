/*
 * xUnit tests covering four areas: the Common byte, hex, number and IP helpers; the Insight.cfg
 * configuration file; the pause, stop, exception and event-thread behaviour of ManagableThreadJob;
 * and the range checks and shared memory of Segment. The configuration tests read and write one
 * real file next to the test executable, so they snapshot it before each test and put it back
 * afterwards. The job tests wait with timeouts so that a broken job fails the test instead of
 * hanging it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Common;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        /// <summary>
        /// Pack = 1 leaves no padding between the 2-byte A and the 4-byte B, so the struct is
        /// exactly the 6 bytes fed to BytesToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct Pair
        {
            public ushort A;
            public uint B;
        }

        [Fact]
        public void CopiesBytesToAndFromSegmentsAndStructures()
        {
            Segment seg = new Segment(4);
            Helper.CopyBytesToSegment(new byte[] { 1, 2, 3, 4 }, seg);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Helper.CopyBytesFromSegment(seg));
            // A null segment yields an empty array rather than an exception.
            Assert.Empty(Helper.CopyBytesFromSegment(null));

            // On a little-endian machine bytes 34 12 give A = 0x1234 and bytes 78 56 34 12 give B
            // = 0x12345678.
            Pair p = (Pair)Helper.BytesToStructure(new byte[] { 0x34, 0x12, 0x78, 0x56, 0x34, 0x12 }, typeof(Pair));
            Assert.Equal(0x1234, p.A);
            Assert.Equal(0x12345678u, p.B);
        }

        [Fact]
        public void ConvertsHexStrings()
        {
            // Hex digits are accepted in either case: "0a" gives 0x0A and "FF" gives 0xFF.
            Assert.Equal(new byte[] { 0x0A, 0xFF }, Helper.ConvertHexStringToByteArray("0aFF"));
            // Each hex pair becomes one character: 0x41 is 'A' and 0x42 is 'B'.
            Assert.Equal("AB", Helper.ConvertHexStringToHexByteString("4142"));
            // Each failure has its own exception type: an odd length gives ArgumentException, a
            // non-hex digit gives FormatException, and null gives ArgumentNullException.
            Assert.Throws<ArgumentException>(() => Helper.ConvertHexStringToByteArray("414"));
            Assert.Throws<FormatException>(() => Helper.ConvertHexStringToHexByteString("4G"));
            Assert.Throws<ArgumentNullException>(() => Helper.ConvertHexStringToHexByteString(null));
        }

        [Fact]
        public void GivesNumericEndingByLastDigit()
        {
            // Both the int and the long overloads are exercised; 21 expects no ending and 12
            // expects "s".
            Assert.Equal("", Helper.GetNumericEnding(21));
            Assert.Equal("s", Helper.GetNumericEnding(12L));
        }

        [Fact]
        public void MatchesAndValidatesIpAddresses()
        {
            // The regex finds the address inside surrounding text and stops before ":80"; three
            // dotted numbers do not match.
            Assert.Equal("10.0.0.1", Helper.GetIpAddressRegex().Match("host 10.0.0.1:80").Value);
            Assert.DoesNotMatch(Helper.GetIpAddressRegex(), "10.0.1");

            Assert.True(Helper.IsIPAddressValid("192.168.0.177"));
            Assert.False(Helper.IsIPAddressValid(null));
            // Four dotted numbers are not enough, since 300 is outside 0-255. Null gives false
            // rather than throwing.
            Assert.False(Helper.IsIPAddressValid("300.1.1.1"));
        }

        [Fact]
        public void CheckInternetConnectionAnswers()
        {
            // The check only runs one way: if google.com fails to resolve, the helper must report
            // offline. With working DNS either answer passes, so the test does not need network
            // access.
            bool online = Helper.CheckInternetConnection();
            bool resolves = true;
            try { Dns.GetHostAddresses("google.com"); }
            catch (SocketException) { resolves = false; }
            if (!resolves)
                Assert.False(online);
        }
    }

    /// <summary>
    /// All tests that use the Insight.cfg next to the test exe share this collection; each restores the file.
    /// </summary>
    [Collection("Insight.cfg")]
    public class InsightConfigurationTests : IDisposable
    {
        /// <summary>
        /// This is the file InsightConfiguration reads and writes, as FirstReadWritesDefaults shows
        /// by reading it back.
        /// </summary>
        static readonly string CfgPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Insight.cfg");
        /// <summary>
        /// A null value records that no file existed before the test.
        /// </summary>
        readonly string __Saved;

        public InsightConfigurationTests()
        {
            // xUnit creates a new instance for each test, so this snapshot and Dispose bracket
            // every test in the class.
            __Saved = File.Exists(CfgPath) ? File.ReadAllText(CfgPath) : null;
        }

        public void Dispose()
        {
            // If there was no file before, restoring means deleting it, so a file the test created
            // does not remain.
            if (__Saved == null)
                File.Delete(CfgPath);
            else
                File.WriteAllText(CfgPath, __Saved);
        }

        [Fact]
        public void FirstReadWritesDefaults()
        {
            // With no file present, ReadXml is expected to create one holding the defaults, with
            // the last choice written as 0.
            File.Delete(CfgPath);
            InsightConfiguration cfg = new InsightConfiguration();
            cfg.ReadXml();
            string text = File.ReadAllText(CfgPath);
            Assert.Contains("<DiskSenseIp>" + InsightConfiguration.DEFAULT_SERVER_IP + "</DiskSenseIp>", text);
            Assert.Contains("<LastDiskSenseChoice>0</LastDiskSenseChoice>", text);
        }

        [Fact]
        public void SavedValuesComeBack()
        {
            InsightConfiguration cfg = new InsightConfiguration();
            cfg.DiskSenseIp = "10.1.2.3";
            cfg.LastDiskSenseChoice = InsightConfiguration.DiskSenseChoice.Ethernet;
            cfg.SaveXml();

            // A fresh instance is used, so the values checked can only have come from the file.
            InsightConfiguration back = new InsightConfiguration();
            back.ReadXml();
            Assert.Equal("10.1.2.3", back.DiskSenseIp);
            Assert.Equal(InsightConfiguration.DiskSenseChoice.Ethernet, back.LastDiskSenseChoice);
        }

        [Fact]
        public void BadNodeKeepsDefaultAndIsLogged()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Insight.log");
            // A missing log counts as length 0; the test expects the log to grow when a bad node
            // is read.
            long logLength = File.Exists(log) ? new FileInfo(log).Length : 0;
            // The first node is unreadable, yet the IP node after it must still be read, so one
            // bad node must not stop the rest from loading.
            File.WriteAllText(CfgPath, "<Configuration><LastDiskSenseChoice>x</LastDiskSenseChoice><DiskSenseIp>10.9.9.9</DiskSenseIp></Configuration>");

            InsightConfiguration cfg = new InsightConfiguration();
            cfg.ReadXml();
            Assert.Equal("10.9.9.9", cfg.DiskSenseIp);
            // The unreadable choice leaves the default, USB.
            Assert.Equal(InsightConfiguration.DiskSenseChoice.USB, cfg.LastDiskSenseChoice);
            Assert.True(new FileInfo(log).Length > logLength);
        }
    }

    public class ManagableThreadJobTests
    {
        /// <summary>
        /// Counts in a pausable section until stopped.
        /// </summary>
        [ManageableJobPausable, ManageableJobStopable]
        class LoopJob : ManagableThreadJob
        {
            /// <summary>
            /// Interlocked is used because the job thread increments this field while the test
            /// thread reads it.
            /// </summary>
            public int Count;

            public void Run() { Start(null); }

            protected override void JobProc(object Context)
            {
                // IsStopping is checked on every pass, so Stop ends the loop at the next
                // iteration.
                while (!IsStopping)
                {
                    // The increment sits inside the pausable section, so a paused job does not
                    // count; PausesResumesAndStops checks that over a 50 ms window.
                    EnterPausableSection();
                    Interlocked.Increment(ref Count);
                    LeavePausableSection();
                    Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// Neither pausable nor stopable; throws the exception given as context.
        /// </summary>
        class PlainJob : ManagableThreadJob
        {
            /// <summary>
            /// The exception travels as the Start context to the job thread, where JobProc throws
            /// it.
            /// </summary>
            public void Run(Exception Fail) { Start(Fail); }

            protected override void JobProc(object Context)
            {
                if (Context != null)
                    throw (Exception)Context;
            }
        }

        [Fact]
        public void PausesResumesAndStops()
        {
            LoopJob job = new LoopJob();
            job.Run();
            // The job is expected to be Running as soon as Run returns, before it has counted
            // anything.
            Assert.Equal(ManageableThreadJobState.Running, job.State);
            Assert.True(SpinWait.SpinUntil(() => job.Count > 0, 5000));

            job.Pause();
            Assert.Equal(ManageableThreadJobState.Paused, job.State);
            int count = job.Count;
            Thread.Sleep(50);
            Assert.Equal(count, job.Count);

            job.Resume();
            Assert.True(SpinWait.SpinUntil(() => job.Count > count, 5000));

            // Stopping from the paused state must still end the job with the Stopped status.
            job.Pause();
            job.Stop();
            Assert.True(job.WaitCompletion(5000, false));
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Stopped, job.CompleteonStatus);
        }

        [Fact]
        public void PlainJobCompletesNormallyAndRefusesStopAndPause()
        {
            PlainJob job = new PlainJob();
            job.Run(null);
            Assert.True(job.WaitCompletion(5000, false));
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, job.CompleteonStatus);
            // After a normal finish, PlainJob, which has neither attribute, must refuse both Stop
            // and Pause.
            Assert.Throws<InvalidOperationException>(() => job.Stop());
            Assert.Throws<InvalidOperationException>(() => job.Pause());
        }

        [Fact]
        public void ExceptionReachesJobAndStaticHandlers()
        {
            Exception fail = new IOException("disk gone");
            PlainJob job = new PlainJob(), quiet = new PlainJob();
            Exception seenByJob = null, seenByStatic = null, seenForQuiet = null;
            job.OnJobException += (j, e) => seenByJob = e;
            // The static event fires for every job, so the handler tells the two jobs apart by
            // reference.
            ManagableThreadJob.OnJobExceptionProc handler = (j, e) =>
            {
                if (j == job) seenByStatic = e;
                if (j == quiet) seenForQuiet = e;
            };
            // The handler is removed in finally so that it cannot leak into other tests even when
            // an assertion fails.
            ManagableThreadJob.OnUnhandledException += handler;
            try
            {
                job.Run(fail);
                Assert.True(job.WaitCompletion(5000, false));
                Assert.Equal(ManagableThreadJob.JobCompleteonStatus.UnhandledException, job.CompleteonStatus);
                // Assert.Same requires the very exception that was thrown, not a wrapper around
                // it.
                Assert.Same(fail, seenByJob);
                Assert.Same(fail, seenByStatic);

                // With suppression set before Run, the job still ends with UnhandledException
                // status, but the static handler must not see it.
                quiet.SuppressJobException = true;
                quiet.Run(fail);
                Assert.True(quiet.WaitCompletion(5000, false));
                Assert.Equal(ManagableThreadJob.JobCompleteonStatus.UnhandledException, quiet.CompleteonStatus);
                Assert.Null(seenForQuiet);
            }
            finally
            {
                ManagableThreadJob.OnUnhandledException -= handler;
            }
        }

        [Fact]
        public void SuppressedExceptionOfTheFinishHandlerStillFinishesTheJob()
        {
            PlainJob job = new PlainJob();
            job.SuppressJobException = true;
            // With suppression on, a throwing finish handler must not keep the job from
            // completing.
            job.OnFinish += j => { throw new IOException("finish"); };
            job.Run(null);
            Assert.True(job.WaitCompletion(5000, false));
            // The state is polled rather than read once, which allows it to reach Finished after
            // WaitCompletion returns.
            Assert.True(SpinWait.SpinUntil(() => job.State == ManageableThreadJobState.Finished, 5000));
        }

        [Fact]
        public void EventsRunOnTheThreadOfTheSyncronizationControl()
        {
            Control control = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                control = new Control();
                // Reading Handle creates the window handle on this thread, which Invoke and event
                // marshalling need before the job starts.
                IntPtr handle = control.Handle;
                ready.Set();
                Application.Run();
            });
            // Windows Forms controls need an STA thread.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ready.WaitOne(10000));

            // A null control, then one replaced and disposed, leave the last control in place.
            PlainJob job = new PlainJob();
            job.SyncronizationControl = null;
            Control replaced = new Control();
            job.SyncronizationControl = replaced;
            job.SyncronizationControl = control;
            replaced.Dispose();
            // Suppression keeps the thrown exception away from the static handler; OnJobException
            // still runs, as the onException check shows.
            job.SuppressJobException = true;
            Thread onStart = null, onException = null, onFinish = null;
            job.OnStart += j => onStart = Thread.CurrentThread;
            job.OnJobException += (j, e) => onException = Thread.CurrentThread;
            job.OnFinish += j => onFinish = Thread.CurrentThread;
            job.Run(new IOException());
            Assert.True(job.WaitCompletion(10000, false));

            // The control is disposed and the message loop ended on its own thread through Invoke;
            // Join can only return once the loop has ended.
            control.Invoke((MethodInvoker)(() => { control.Dispose(); Application.ExitThread(); }));
            Assert.True(ui.Join(10000));
            // The job's OnStart, OnJobException and OnFinish events must all have run on the UI
            // thread, not on the job thread.
            Assert.Same(ui, onStart);
            Assert.Same(ui, onException);
            Assert.Same(ui, onFinish);
            // Disposing the control is expected to clear the job's reference to it.
            Assert.Null(job.SyncronizationControl);
        }
    }

    public class SpaceTests
    {
        /// <summary>
        /// 100 clusters of 512 bytes; only the sizes are used.
        /// </summary>
        class ClusterSpace : IClusterSpace
        {
            /// <summary>
            /// ReadClusters and WriteClusters throw, so AssertParameters may only use these two
            /// sizes.
            /// </summary>
            public uint ClusterSize { get { return 512; } }
            public ulong ClusterCount { get { return 100; } }
            public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination) { throw new NotSupportedException(); }
            public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite) { throw new NotSupportedException(); }
        }

        [Fact]
        public void AssertParametersChecksRangeAndDestination()
        {
            IClusterSpace clusters = new ClusterSpace();
            // 90 + 10 = 100 clusters is the last valid range, and 10 × 512 = 5120 bytes fills the
            // destination exactly.
            SpaceException.AssertParameters(clusters, 90, 10, new Segment(5120));
            // 90 + 11 = 101 is past the 100 clusters even though 5632 = 11 × 512 bytes would fit.
            // In the next case, clusters 0-1 are in range but need 1024 bytes, one more than
            // given. Assert.Throws matches the exact type, so the two failures differ.
            Assert.Throws<SpaceAccessViolationException>(() => SpaceException.AssertParameters(clusters, 90, 11, new Segment(5632)));
            Assert.Throws<SpaceException>(() => SpaceException.AssertParameters(clusters, 0, 2, new Segment(1023)));

            Segment linear = new Segment(100);
            // A Segment is checked in bytes: 90 + 10 = 100 fits, 95 + 6 = 101 does not, and a
            // 9-byte destination is too small for 10 bytes.
            SpaceException.AssertParameters(linear, 90, 10, new Segment(10));
            Assert.Throws<SpaceAccessViolationException>(() => linear.ReadData(95, 6, new Segment(6)));
            Assert.Throws<SpaceException>(() => linear.ReadData(0, 10, new Segment(9)));
        }

        [Fact]
        public void SegmentViewsShareMemoryAndCloneIsDeep()
        {
            Segment parent = new Segment(16);
            // The view covers parent bytes 4-11, and the tail runs from byte 12 to the end, so it
            // holds 4 bytes.
            Segment view = new Segment(parent, 4, 8);
            Segment tail = new Segment(parent, 12);
            Assert.Equal(4ul, tail.Size);
            Helper.CopyBytesToSegment(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, view);
            // The clone is taken after the write, so it holds 1-8 at bytes 4-11 and must not
            // change with the writes below.
            Segment clone = (Segment)parent.Clone();

            // The expected bytes show view bytes 0-3 (1, 2, 3, 4) landing in tail bytes 0-3, which
            // are parent bytes 12-15.
            tail.FillFrom(view, 0, 0, 4);
            // View bytes 1-2 are parent bytes 5-6, which held 2 and 3.
            view.FillZero(1, 2);
            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 0, 0, 4, 5, 6, 7, 8, 1, 2, 3, 4 }, Helper.CopyBytesFromSegment(parent));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 0, 0, 0, 0 }, Helper.CopyBytesFromSegment(clone));

            Segment dest = new Segment(3);
            // View offset 4 is parent byte 8, so the three bytes read are 5, 6 and 7.
            view.ReadData(4, 3, dest);
            Assert.Equal(new byte[] { 5, 6, 7 }, Helper.CopyBytesFromSegment(dest));
            // 10 + 7 = 17 bytes overruns the 16-byte parent.
            Assert.Throws<SpaceAccessViolationException>(() => new Segment(parent, 10, 7));
        }

        [Fact]
        public void SegmentFindsBitsInsideItself()
        {
            Segment bits = new Segment(4);
            Helper.CopyBytesToSegment(new byte[] { 0xFF, 0x00, 0x20, 0xFF }, bits);
            Segment window = new Segment(bits, 1, 2);
            ulong pos = 0;

            // Bits count from the low bit of each byte: 0x20 in byte 2 is bit 5, and 2 × 8 + 5 =
            // 21. Four bytes give bits 0-31, so 32 is out of range.
            Assert.True(bits.BitState(21));
            Assert.False(bits.BitState(20));
            Assert.Throws<SpaceAccessViolationException>(() => bits.BitState(32));
            // Byte 0 is all ones, so the first clear bit is bit 0 of byte 1, which is 8.
            Assert.True(bits.FindBitFrom(0, false, ref pos));
            Assert.Equal(8ul, pos);
            // The window starts at byte 1, so 0x20 in byte 2 is window bit 8 + 5 = 13; positions
            // are relative to the window.
            Assert.True(window.FindBitFrom(0, true, ref pos));
            Assert.Equal(13ul, pos);
            // Window bits 14 and 15 are clear, and the 2-byte window ends at bit 15.
            Assert.False(window.FindBitFrom(14, true, ref pos));
        }
    }
}
