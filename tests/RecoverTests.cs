/*
 * Tests building an NTFS FileSystemBlock from a scan of recover.img for MFT records, and
 * recovering its files with RecoverJob. ScanAndBuild scans the whole image with only the MFT
 * validator, then passes the records through ScannerMFTEnumerator to NTFSBlockBuilder, optionally
 * with a given partition or through a wrapped space. Recover runs the job with either the
 * recover-all or the user-selected configuration, collects successes and failures from the job's
 * events, and can act on the running job from a callback. Recovered bytes are compared with the
 * files that the image script left under tests/images/recover. xUnit calls Dispose after each
 * test, which deletes every folder made by TempDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using NetFSTools;
using Xunit;

namespace Tests
{
    public class RecoverTests : IDisposable
    {
        /// <summary>
        /// The temporary folders of this test instance, deleted recursively in Dispose.
        /// </summary>
        List<string> __TempDirs = new List<string>();

        public void Dispose()
        {
            foreach (string D in __TempDirs)
                Directory.Delete(D, true);
        }

        // recover.img (tests/make-images.sh): one NTFS partition at sector 2048, 16384 sectors.
        static string Image { get { return TestImages.Path("recover"); } }

        static byte[] Original(string Name)
        {
            return File.ReadAllBytes(Path.Combine(TestImages.Dir, "recover", Name));
        }

        string TempDir()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call makes a new, unique
            // folder name.
            string D = Path.Combine(Path.GetTempPath(), "recover-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(D);
            __TempDirs.Add(D);
            return D;
        }

        // Scans the image for MFT records and builds the block of its NTFS partition, read through Through if given.
        static FileSystemBlock ScanAndBuild(string Image, PartitionInfo Partition = null, Func<IClusterSpace, IClusterSpace> Through = null)
        {
            OSFileSpace Disk = new OSFileSpace(Image, OSFileOpenMode.omReadOnly, 512);
            FSScannerContext Context = new FSScannerContext(Disk, 512);
            FSScanner Scanner = new FSScanner(Context, 0);
            Scanner.RegisterStructureValidator(new MFTRecordValidator());
            // The scan must complete before its context is enumerated for MFT records.
            Scanner.Start();
            Scanner.WaitCompletion();
            // The scan always reads the unwrapped disk. Only the builder's reads, and the recovery
            // reads made through the block, go through the Through wrapper. The partition defaults
            // to the first enumerated partition.
            return new NTFSBlockBuilder(new ScannerMFTEnumerator(Context, 512))
                .Build(Through == null ? Disk : Through(Disk), Partition ?? PartitionTable.EnumPartitions(Disk).First());
        }

        class Outcome
        {
            /// <summary>
            /// Ok holds the item names in the order of the success events. Each entry of Errors
            /// holds the item name, the target path (which may be null) and the exception.
            /// </summary>
            public List<string> Ok = new List<string>();
            public List<Tuple<string, string, Exception>> Errors = new List<Tuple<string, string, Exception>>();
        }

        // Runs a RecoverJob into Folder; SelectOnly null recovers all, otherwise only the named items.
        // WhileRunning is called once the job has started.
        static Outcome Recover(FileSystemBlock Block, string Folder, string[] SelectOnly = null, bool StopAfterFirst = false, Action<RecoverJob> WhileRunning = null)
        {
            Outcome R = new Outcome();
            RecoverJob Job = new RecoverJob(0);
            RecoverJob.RecoverConfiguration Config;
            // With a selection, IsUserSelected is set on every item, true only when the item's
            // name is in SelectOnly.
            if (SelectOnly == null)
                Config = new RecoverJob.RecoverAllAutoConfiguration(Block, Job);
            else
            {
                Config = new RecoverJob.UserSelectedFilesConfiguration(Block, Job);
                foreach (FSFileItem It in Block.EnumFileItems())
                    It.IsUserSelected = SelectOnly.Contains(It.Name);
            }
            Config.RecoverFolderName = Folder;
            Job.OnRecoverFileOk += (S, B, Item, Name) =>
            {
                R.Ok.Add(((FSFileItem)Item).Name);
                // Stopping from inside the success handler means the next file is not started.
                if (StopAfterFirst)
                    S.Stop();
            };
            Job.OnRecoverFileError += (S, B, Item, Name, E) => R.Errors.Add(Tuple.Create(((FSFileItem)Item).Name, Name, E));
            Job.Start(Block, Config);
            // Runs on the test thread after Start and before WaitCompletion, so it can act on the
            // job while it is running.
            if (WhileRunning != null)
                WhileRunning(Job);
            Job.WaitCompletion();
            return R;
        }

        /// <summary>
        /// Finds the first item with that name. First throws if no item has it.
        /// </summary>
        static FSFileItem Item(FileSystemBlock Block, string Name)
        {
            return Block.EnumFileItems().First(I => I.Name == Name);
        }

        static readonly string[] UserFiles = { "small.txt", "big.bin", "mid.bin", "hole.bin", "frag.bin", "a..b" };

        [Fact]
        public void BuilderFillsTheBlockOfTheNTFSPartition()
        {
            FileSystemBlock Block = ScanAndBuild(Image);

            Assert.IsType<NTFSProvider>(Block.Provider);
            Assert.Equal(512u, Block.DiskSpace.ClusterSize);
            Assert.Equal(2048ul, Block.PartitionInfo.StartingSector);
            Assert.Equal(16384ul, Block.PartitionSpace.ClusterCount);
            // The cluster space is 2048 clusters of 4096 bytes, which is 8 MiB, the same size as
            // the partition's 16384 sectors of 512 bytes.
            Assert.Equal(4096u, Block.ClusterSpace.ClusterSize);
            Assert.Equal(2048ul, Block.ClusterSpace.ClusterCount);
            foreach (string Name in UserFiles)
                Assert.Equal((ulong)Original(Name).Length, Item(Block, Name).SizeValue);
            Assert.Equal(5ul, Item(Block, "...").SizeValue);
            Assert.Contains(Block.EnumFileItems(), I => I.Name == "$MFT");
            // Directories have no $DATA, so they give no item.
            Assert.DoesNotContain(Block.EnumFileItems(), I => I.Name == "." || I.Name == "$Extend");
            // Every item is expected to have an empty stream name, meaning each item is a file's
            // main data.
            Assert.All(Block.EnumFileItems(), I => Assert.Equal("", I.StreamName));
            Assert.Equal("/small.txt", Block.NodePath(Item(Block, "small.txt"), ':'));
        }

        [Fact]
        public void RecoverAllWritesEveryFileAndRefusesParentSegments()
        {
            FileSystemBlock Block = ScanAndBuild(Image);
            // frag.bin is the fragmented one.
            Assert.True(((NTFSProvider)Block.Provider).GetFileMapping(Item(Block, "frag.bin"), Block).Count > 1);
            string Folder = TempDir();

            Outcome R = Recover(Block, Folder);

            foreach (string Name in UserFiles)
                Assert.Equal(Original(Name), File.ReadAllBytes(Path.Combine(Folder, Name)));
            // R.Ok matches EnumFileItems in order, without "...", so the job recovers items in
            // enumeration order.
            Assert.Equal(Block.EnumFileItems().Where(I => I.Name != "...").Select(I => I.Name), R.Ok);
            // "/..." is a parent reference: no target name is made for it.
            Tuple<string, string, Exception> Error = Assert.Single(R.Errors);
            Assert.Equal("...", Error.Item1);
            Assert.Null(Error.Item2);
            // The item "..." gets no target path (Item2 is null), and its error is an IOException.
            Assert.IsType<IOException>(Error.Item3);
        }

        [Fact]
        public void UserSelectedRecoversOnlySelectedItemsAndStopEndsBetweenFiles()
        {
            FileSystemBlock Block = ScanAndBuild(Image);
            string Folder = TempDir();

            Outcome R = Recover(Block, Folder, new[] { "small.txt", "big.bin" });

            // Only the two selected items are written into the folder.
            Assert.Equal(new[] { "big.bin", "small.txt" }, Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(N => N));
            Assert.Equal(Original("big.bin"), File.ReadAllBytes(Path.Combine(Folder, "big.bin")));
            Assert.Empty(R.Errors);

            string Stopped = TempDir();
            // Stopping after the first success leaves exactly one file on disk, so the stop takes
            // effect between files.
            R = Recover(Block, Stopped, null, true);
            Assert.Single(R.Ok);
            Assert.Single(Directory.GetFiles(Stopped));
        }

        [Fact]
        public void StopWhileAFileIsCopiedFailsAndDeletesIt()
        {
            // frag.bin is copied in 1 MiB chunks; the read of its second chunk waits at a gate for the stop.
            byte[] Disk = File.ReadAllBytes(Image), Chunk = Original("frag.bin").Skip(1 << 20).Take(512).ToArray();
            int Sector = 0;
            // Searches the image for the sector that holds the first 512 bytes of the second MiB
            // of frag.bin. This is where the read of its second chunk starts. If no sector
            // matches, the index runs past the array and the segment constructor throws.
            while (!Chunk.SequenceEqual(new ArraySegment<byte>(Disk, Sector * 512, 512)))
                Sector++;
            GateSpace Gate = null;
            // Gate is assigned inside the Through lambda, so the test holds the same wrapper that
            // the block reads through.
            FileSystemBlock Block = ScanAndBuild(Image, null, D => Gate = new GateSpace(D, (ulong)Sector));
            string Folder = TempDir();

            Outcome R = Recover(Block, Folder, new[] { "frag.bin" }, false, Job =>
            {
                // The test waits until the chunk read is held, stops the job, and then releases
                // the read, so the stop arrives in the middle of the file.
                Assert.True(Gate.Reached.WaitOne(60000));
                Job.Stop();
                Gate.Open();
            });

            Assert.Empty(R.Ok);
            Assert.Equal("frag.bin", Assert.Single(R.Errors).Item1);
            // The stopped copy reports an error, and the partial file is removed.
            Assert.False(File.Exists(Path.Combine(Folder, "frag.bin")));
        }

        [Fact]
        public void UnreadableDataRaisesErrorAndDeletesThePartialFile()
        {
            // A partition of half the volume: frag.bin's second fragment lies past its end.
            PartitionInfo Half = new PartitionInfo { StartingSector = 2048, SectorCount = 8192, PartitionType = EPartitionType.NTFSPartition };
            FileSystemBlock Block = ScanAndBuild(Image, Half);
            string Folder = TempDir();

            Outcome R = Recover(Block, Folder, new[] { "frag.bin", "small.txt" });

            Assert.Equal(new[] { "small.txt" }, R.Ok);
            Tuple<string, string, Exception> Error = Assert.Single(R.Errors);
            // The error carries the target path, built as Folder + "/frag.bin", and that file has
            // been deleted.
            Assert.Equal(Folder + "/frag.bin", Error.Item2);
            Assert.False(File.Exists(Error.Item2));
        }

        [Fact]
        public void DeletedFileIsRecovered()
        {
            // Clears the in-use flag (offset 0x16) of mid.bin's MFT record in a copy of the image.
            byte[] Disk = File.ReadAllBytes(Image);
            byte[] Name = Encoding.Unicode.GetBytes("mid.bin");
            int Patched = 0;
            // For each match of the UTF-16 name, the record start is the offset rounded down to a
            // multiple of 1024. For example, offset 5000 gives 4096. Only a block that begins with
            // "FILE" and has byte 0x16 equal to 1 is patched.
            for (int Off = 0; Off + Name.Length < Disk.Length; Off++)
            {
                int N = 0;
                while (N < Name.Length && Disk[Off + N] == Name[N])
                    N++;
                if (N < Name.Length)
                    continue;
                int Record = Off / 1024 * 1024;
                if (Encoding.ASCII.GetString(Disk, Record, 4) == "FILE" && Disk[Record + 0x16] == 1)
                {
                    Disk[Record + 0x16] = 0;
                    Patched++;
                }
            }
            // Exactly one in-use record may be patched; other matches of the name are skipped by
            // the checks above.
            Assert.Equal(1, Patched);
            string Copy = Path.Combine(TempDir(), "deleted.img");
            File.WriteAllBytes(Copy, Disk);

            // The rescan of the patched copy must still find the record, and recovery must return
            // the original bytes.
            FileSystemBlock Block = ScanAndBuild(Copy);
            string Folder = TempDir();
            Outcome R = Recover(Block, Folder, new[] { "mid.bin" });

            Assert.Equal(new[] { "mid.bin" }, R.Ok);
            Assert.Equal(Original("mid.bin"), File.ReadAllBytes(Path.Combine(Folder, "mid.bin")));
        }
    }
}
