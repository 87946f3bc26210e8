/*
 * Tests partition-table enumeration and the partition checker job against disk images built by a
 * bash script. TestImages finds the tests directory by walking up from the assembly's base
 * directory, makes an image under a lock only when its file is absent, and opens it read-only as a
 * space of 512-byte clusters, so cluster numbers equal sector numbers. Run starts a checker job,
 * waits for it, and returns the messages it emitted. GateSpace wraps a space so a test can hold
 * one read at a chosen sector on the job's thread, act on the job while that read waits, and then
 * release it. The partition table tests compare partitions as "start+count type" strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using NetFSTools;
using Xunit;
using MsgType = NetFSTools.BaseSpaceCheckerJob.ESpaceCheckerMessageType;

namespace Tests
{
    /// <summary>
    /// The disk images of tests/make-images.sh, made when missing (one at a time, as test classes run in
    /// parallel), opened as 512-byte sector spaces.
    /// </summary>
    static class TestImages
    {
        /// <summary>
        /// Shared by every caller of Path, so two parallel test classes never run the script at the
        /// same time or build the same image twice.
        /// </summary>
        static readonly object Lock = new object();

        /// <summary>tests/images/, which also holds the files that the script copied into the images.</summary>
        public static readonly string Dir = FindDir();

        /// <summary>
        /// Walks up one directory at a time until one holds tests/make-images.sh. If no directory
        /// does, the walk reaches the root, GetDirectoryName returns null and Path.Combine throws.
        /// </summary>
        static string FindDir()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(System.IO.Path.Combine(dir, "tests", "make-images.sh")))
                dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
            return System.IO.Path.Combine(dir, "tests", "images");
        }

        /// <summary>
        /// Returns the path of Name.img and, while holding the lock, runs the script with Name as
        /// its argument when that file does not yet exist.
        /// </summary>
        public static string Path(string Name)
        {
            string file = System.IO.Path.Combine(Dir, Name + ".img");
            lock (Lock)
            {
                if (!File.Exists(file))
                {
                    // The script path is the parent of Dir plus make-images.sh. It is quoted so
                    // that a path with spaces reaches bash as one argument.
                    Process p = Process.Start(new ProcessStartInfo("bash", "\"" + System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Dir), "make-images.sh") + "\" " + Name) { UseShellExecute = false });
                    p.WaitForExit();
                    // A nonzero exit code fails the calling test here, before any code tries to
                    // open a half-made image.
                    Assert.Equal(0, p.ExitCode);
                }
            }
            return file;
        }

        public static IClusterSpace Open(string Name)
        {
            return new OSFileSpace(Path(Name), OSFileOpenMode.omReadOnly, 512);
        }

        /// <summary>
        /// Runs a checker job to its end and returns its messages.
        /// </summary>
        public static List<KeyValuePair<MsgType, string>> Run(BaseSpaceCheckerJob Job)
        {
            var messages = new List<KeyValuePair<MsgType, string>>();
            // The handler may run on the job's thread, so it adds under a lock on the list, and Of
            // takes the same lock.
            Job.OnEmit += (t, m) => { lock (messages) messages.Add(new KeyValuePair<MsgType, string>(t, m)); };
            Job.SuppressJobException = true;
            Job.Start();
            // Gives the job 60 seconds. A timeout or any status other than Normal fails the test.
            Assert.True(Job.WaitCompletion(60000, false));
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, Job.CompleteonStatus);
            return messages;
        }

        /// <summary>
        /// An extension method that returns the texts of the messages of one type, in the order
        /// they were emitted.
        /// </summary>
        public static string[] Of(this List<KeyValuePair<MsgType, string>> Messages, MsgType Type)
        {
            lock (Messages)
                return Messages.Where(m => m.Key == Type).Select(m => m.Value).ToArray();
        }
    }

    /// <summary>
    /// Passes reads to a space; the first read that touches sector BlockAt waits for Open.
    /// </summary>
    class GateSpace : IClusterSpace
    {
        IClusterSpace __Target;
        ulong __BlockAt;
        public ManualResetEvent Reached = new ManualResetEvent(false);
        ManualResetEvent __Gate = new ManualResetEvent(false);
        /// <summary>
        /// Counts the reads that start after Open. Interlocked is used because reads arrive on the
        /// job's threads.
        /// </summary>
        public int ReadsAfterOpen;

        public GateSpace(IClusterSpace Target, ulong BlockAt) { __Target = Target; __BlockAt = BlockAt; }
        public uint ClusterSize { get { return __Target.ClusterSize; } }
        public ulong ClusterCount { get { return __Target.ClusterCount; } }
        public void Open() { __Gate.Set(); }

        /// <summary>
        /// While the gate is closed, a read whose range [StartCluster, StartCluster + ClusterCount)
        /// covers BlockAt sets Reached and blocks until Open. For example, a read of 8 clusters
        /// from 10300 covers 10304 and waits. Other reads pass straight through. Once the gate is
        /// open, every read is counted and none blocks. A read that was held is not counted,
        /// because it checked the gate before Open.
        /// </summary>
        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            if (__Gate.WaitOne(0))
                Interlocked.Increment(ref ReadsAfterOpen);
            else if (StartCluster <= __BlockAt && __BlockAt < StartCluster + ClusterCount)
            {
                Reached.Set();
                __Gate.WaitOne();
            }
            __Target.ReadClusters(StartCluster, ClusterCount, Destination);
        }

        /// <summary>
        /// Writes throw NotSupportedException, because this wrapper is only read from.
        /// </summary>
        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite) { throw new NotSupportedException(); }
    }

    public class PartitionTableTests
    {
        /// <summary>
        /// Turns each enumerated partition into "start+count type", so that whole lists can be
        /// compared in one assertion.
        /// </summary>
        static string[] Enum(string Image)
        {
            return PartitionTable.EnumPartitions(TestImages.Open(Image))
                .Select(p => p.StartingSector + "+" + p.SectorCount + " " + p.PartitionType).ToArray();
        }

        [Fact]
        public void EnumPartitionsGivesPrimaryPartitions()
        {
            Assert.Equal(new[] { "63+4096 NTFSPartition", "4159+6144 FAT16Partition", "10303+2048 FAT12Partition" },
                Enum("disk-mixed"));
        }

        // Logical partitions at 3073, 3586 and 4099; the EBR links count from the extended start 3072.
        [Theory]
        [InlineData("disk-ext5")]
        [InlineData("disk-extf")]
        public void EnumPartitionsFollowsExtendedPartitions(string Image)
        {
            // Both images must give the same list. The EBR entries appear at absolute sectors:
            // 3585 = 3072 + 513, and each logical partition starts one sector after its EBR, for
            // example 3586 = 3585 + 1.
            Assert.Equal(new[] { "2048+1024 FAT12Partition", "3072+4096 ExtendedPartition", "3073+512 FAT12Partition",
                "3585+513 ExtendedPartition", "3586+512 FAT16Partition", "4098+513 ExtendedPartition", "4099+512 FAT32Partition" },
                Enum(Image));
        }

        [Fact]
        public void EnumPartitionsRejectsAMissingSignatureAndEndsALoop()
        {
            // An image with no partition-table signature makes enumeration throw
            // PartitionTableError.
            Assert.Throws<PartitionTableError>(() => Enum("disk-blank"));
            // In disk-loop the chain links back to 3072. The link is listed once, and enumeration
            // then ends instead of following it again.
            Assert.Equal(new[] { "2048+1024 FAT12Partition", "3072+4096 ExtendedPartition", "3073+512 FAT12Partition",
                "3072+513 ExtendedPartition" }, Enum("disk-loop"));
        }
    }

    public class PartitionCheckerJobTests
    {
        [Fact]
        public void ChecksEveryPartitionOfADisk()
        {
            PartitionCheckerJob job = new PartitionCheckerJob(TestImages.Open("disk-mixed"), 0);
            var messages = TestImages.Run(job);
            // One "Found partition" message is expected for each of the three primary partitions.
            Assert.Equal(3, messages.Of(MsgType.fscmtNotify).Count(m => m.StartsWith("Found partition")));
            Assert.Contains(messages.Of(MsgType.fscmtNotify), m => m.StartsWith("Checking NTFS partition at sector 63."));
            Assert.Contains(messages.Of(MsgType.fscmtNotify), m => m.StartsWith("Checking FAT partition at sector 4159."));
            Assert.Contains(messages.Of(MsgType.fscmtNotify), m => m.StartsWith("Checking FAT partition at sector 10303."));
            // The partitions of disk-mixed cover enough of the disk that no share of it is
            // reported as unassociated.
            Assert.DoesNotContain(messages.Of(MsgType.fscmtNotify), m => m.Contains("not associated"));
            Assert.Empty(messages.Of(MsgType.fscmtError));
            Assert.Empty(messages.Of(MsgType.fscmtWarning));
            // At its end the job reports the action "Complete" at 100 percent.
            Assert.Equal("Complete", job.CurrentActionName);
            Assert.Equal(100u, job.CurrentActionPercent);
        }

        [Fact]
        public void ReportsDiskLevelProblems()
        {
            var gap = TestImages.Run(new PartitionCheckerJob(TestImages.Open("disk-gap"), 0));
            Assert.Contains("75% of the disk is not associated with any partition.", gap.Of(MsgType.fscmtNotify));
            Assert.Empty(gap.Of(MsgType.fscmtError));

            // The extended partition and its EBR links hold the logical drives; only those count.
            var ext = TestImages.Run(new PartitionCheckerJob(TestImages.Open("disk-ext5"), 0));
            // In disk-ext5 the extended partition and its EBR links do not count toward the
            // associated share; only the logical drives do.
            Assert.Contains("69% of the disk is not associated with any partition.", ext.Of(MsgType.fscmtNotify));

            var oob = TestImages.Run(new PartitionCheckerJob(TestImages.Open("disk-oob"), 0));
            // The partition that goes past the disk gives one warning, but the partition at 2048
            // is still checked.
            Assert.Equal(new[] { "Partition 4096-12288 is out of disk bounds" }, oob.Of(MsgType.fscmtWarning));
            Assert.Contains(oob.Of(MsgType.fscmtNotify), m => m.StartsWith("Checking FAT partition at sector 2048."));

            PartitionCheckerJob blankJob = new PartitionCheckerJob(TestImages.Open("disk-blank"), 0);
            var blank = TestImages.Run(blankJob);
            // For a blank disk, the table error is reported first, then a warning that the file
            // systems are skipped, and the job never reaches "Complete".
            Assert.Equal(new[] { "Error in partition table: Invalid MBR/EBR sector 0" }, blank.Of(MsgType.fscmtError));
            Assert.Equal(new[] { "Cannot diagnose file systems because there was an error reading partition table" },
                blank.Of(MsgType.fscmtWarning));
            Assert.NotEqual("Complete", blankJob.CurrentActionName);
        }

        // The last partition (FAT12 at 10303) has its first FAT sector at 10304; the gate holds its read inside the child checker.
        [Fact]
        public void PauseResumeAndStopReachTheRunningChild()
        {
            // A read of sector 10304 is held, which stops the job inside the child checker of the
            // last partition.
            GateSpace gate = new GateSpace(TestImages.Open("disk-mixed"), 10304);
            PartitionCheckerJob job = new PartitionCheckerJob(gate, 0);
            var messages = new List<KeyValuePair<MsgType, string>>();
            job.OnEmit += (t, m) => { lock (messages) messages.Add(new KeyValuePair<MsgType, string>(t, m)); };
            job.SuppressJobException = true;
            job.Start();
            Assert.True(gate.Reached.WaitOne(60000));
            // The pause is given while the read is held, and the gate is then opened. The job must
            // not finish within 500 ms, which shows that the pause reached the running child.
            job.Pause();
            gate.Open();
            Assert.False(job.WaitCompletion(500, false));
            job.Resume();
            Assert.True(job.WaitCompletion(60000, false));
            Assert.Equal("Complete", job.CurrentActionName);
            Assert.Empty(messages.Of(MsgType.fscmtError));

            gate = new GateSpace(TestImages.Open("disk-mixed"), 10304);
            job = new PartitionCheckerJob(gate, 0);
            job.SuppressJobException = true;
            job.Start();
            Assert.True(gate.Reached.WaitOne(60000));
            // Stop is given while the read is held. After the gate opens, the child issues no
            // further reads, so ReadsAfterOpen stays 0 and the action name stays at "Checking File
            // Systems".
            job.Stop();
            gate.Open();
            Assert.True(job.WaitCompletion(60000, false));
            Assert.Equal(0, gate.ReadsAfterOpen);
            Assert.Equal("Checking File Systems", job.CurrentActionName);
        }
    }
}
