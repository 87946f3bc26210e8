/*
 * Tests the NTFS reader and checker on ntfs.img and on small in-memory volumes. The volume test
 * lists directories through EnumDirContents, opens entries by their MFT reference and compares
 * each file's default data stream with the source files. Check runs NTFSCheckerJob on the image or
 * on a damaged temp copy and collects only error messages. The last three tests build cluster
 * spaces from byte arrays to exercise run-list decoding, sparse mapping and LZNT1 decompression.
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
    public class NTFSTests
    {
        /// <summary>
        /// The LCN value the extent lists here use to mark a sparse run.
        /// </summary>
        const ulong Sparse = 0xfffffffffffffffe;

        // The files that make-images.sh copied into ntfs.img.
        static readonly string Files = Path.Combine(TestImages.Dir, "ntfs-files");

        /// <summary>The image as a space of 512-byte sectors.</summary>
        static OSFileSpace Disk(string Image)
        {
            // Read-only, with 512-byte clusters, so cluster numbers are sector numbers.
            return new OSFileSpace(Image, OSFileOpenMode.omReadOnly, 512);
        }

        static byte[] ReadAll(ILinearSpace Space)
        {
            byte[] b = new byte[Space.Size];
            LinearSpaceHelpers.ReadData(Space, 0, (uint)b.Length, b);
            return b;
        }

        static Dictionary<string, ulong> List(NTFS_FS Fs, IFSDirectory Dir)
        {
            // Alias entries are skipped so each file appears once, since ToDictionary throws on a
            // repeated name. Each value is the MFT reference used to open the entry.
            return Fs.EnumDirContents(Dir).Cast<NTFSFileNameAttr>().Where(n => !n.IsAlias)
                .ToDictionary(n => n.FileName, n => n.MFTRef);
        }

        [Fact]
        public void VolumeListsOpensAndReadsFiles()
        {
            using (OSFileSpace disk = Disk(TestImages.Path("ntfs")))
            {
                NTFS_FS fs = new NTFS_FS(disk);
                Dictionary<string, ulong> root = List(fs, fs.RootDirectory);
                // Subset is used because the root also holds system files not named here.
                Assert.Subset(new HashSet<string>(root.Keys), new HashSet<string> { "$MFT", "$Bitmap", "small.txt", "big.txt", "sub" });

                foreach (string name in new[] { "small.txt", "big.txt" })
                {
                    NTFSFile file = Assert.IsType<NTFSFile>(fs.FSObjectForDescriptor(root[name]));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(Files, name)), ReadAll(file.GetDefaultDataStreamSpace(fs.Space)));
                }
                // The small file lives in its MFT record, the big one in clusters.
                NTFSFile small = (NTFSFile)fs.FSObjectForDescriptor(root["small.txt"]);
                NTFSFile big = (NTFSFile)fs.FSObjectForDescriptor(root["big.txt"]);
                Assert.IsType<NTFSSmallDataStreamDescriptor>(small.DefaultDataStreamDescriptor);
                Assert.IsType<NTFSBigDataStreamDescriptor>(big.DefaultDataStreamDescriptor);

                NTFSDirectory sub = Assert.IsType<NTFSDirectory>(fs.FSObjectForDescriptor(root["sub"]));
                Dictionary<string, ulong> inner = List(fs, sub);
                Assert.Equal(new[] { "inner.txt" }, inner.Keys.ToArray());
                NTFSFile innerFile = (NTFSFile)fs.FileForDescriptor(inner["inner.txt"]);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Files, "inner.txt")), ReadAll(innerFile.GetDefaultDataStreamSpace(fs.Space)));

                // Record 5 is the NTFS root directory, and the volume returns the same object as
                // fs.Root.
                Assert.Same(fs.Root, fs.FSObjectForDescriptor(5UL));
                // The typed lookups reject a reference of the wrong kind with NTFSException.
                Assert.Throws<NTFSException>(() => fs.FileForDescriptor(root["sub"]));
                Assert.Throws<NTFSException>(() => fs.DirectoryForDescriptor(root["big.txt"]));
                Assert.Throws<NTFSException>(() => fs.FSObjectForDescriptor(5));
            }
        }

        /// <summary>Runs the checker on the image, or on a copy with Damage applied; returns the errors.</summary>
        static List<string> Check(Action<byte[]> Damage, out ManagableThreadJob.JobCompleteonStatus Status)
        {
            string image = TestImages.Path("ntfs");
            // The undamaged image is checked in place; a damaged one is written to a temp file,
            // which the finally block deletes.
            if (Damage != null)
            {
                byte[] bytes = File.ReadAllBytes(image);
                Damage(bytes);
                image = Path.GetTempFileName();
                File.WriteAllBytes(image, bytes);
            }
            List<string> errors = new List<string>();
            try
            {
                using (OSFileSpace disk = Disk(image))
                {
                    NTFSCheckerJob job = new NTFSCheckerJob(disk, 0);
                    // Only fscmtError messages are collected; the job's other message types are
                    // ignored.
                    job.OnEmit += (type, message) =>
                    {
                        if (type == BaseSpaceCheckerJob.ESpaceCheckerMessageType.fscmtError)
                            errors.Add(message);
                    };
                    // The job runs after Start, so WaitCompletion must return before
                    // CompleteonStatus is read.
                    job.Start();
                    job.WaitCompletion();
                    Status = job.CompleteonStatus;
                }
            }
            finally
            {
                if (Damage != null)
                    File.Delete(image);
            }
            return errors;
        }

        [Fact]
        public void CheckerFindsDamagedStructures()
        {
            ManagableThreadJob.JobCompleteonStatus status;
            Assert.Empty(Check(null, out status));
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, status);

            // A system file's record ($Volume, record 3) loses its FILE magic.
            List<string> errors = Check(b => Encoding.ASCII.GetBytes("JUNK").CopyTo(b, BitConverter.ToInt64(b, 0x30) * 4096 + 3 * 1024), out status);
            // The damage reads the MFT's cluster number from boot sector offset 0x30 and
            // multiplies it by 4096-byte clusters; record 3 then starts 3 × 1024 bytes in. Only
            // the file whose record lost its magic is reported.
            Assert.Equal(new[] { "Cannot open file $Volume." }, errors);

            // The update sequence number of the last sector of $LogFile's record (2), and of the root's index block.
            errors = Check(b => b[BitConverter.ToInt64(b, 0x30) * 4096 + 2 * 1024 + 1022] ^= 0xFF, out status);
            // Byte 1022 ends the record's second 512-byte sector, where the update sequence check
            // looks, so flipping it fails that check. The next damage scans 4096-byte blocks for
            // the first INDX magic and flips byte 4094, the end of that block's last sector.
            Assert.Equal(new[] { "Cannot open file $LogFile." }, errors);
            errors = Check(b => { int i = 0; while (Encoding.ASCII.GetString(b, i, 4) != "INDX") i += 4096; b[i + 4094] ^= 0xFF; }, out status);
            Assert.Equal(new[] { "Cannot read the contents of the directory .. Details: Index block: USN validation failed" }, errors);

            // The boot sector loses its OEM id.
            errors = Check(b => Array.Clear(b, 3, 8), out status);
            // Clearing bytes 3-10 of the boot sector gives exactly one error, yet the job still
            // ends with Normal status: the failure comes out as a message, not as an abnormal end.
            Assert.Single(errors);
            Assert.StartsWith("Error checking NTFS structures", errors[0]);
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Normal, status);
        }

        /// <summary>A cluster space of 512-byte clusters over the given bytes.</summary>
        static IClusterSpace Clusters(byte[] Bytes)
        {
            // Copies the bytes into a segment and views it as 512-byte clusters, so a byte array
            // serves as a small volume.
            Segment s = new Segment((uint)Bytes.Length);
            Helper.CopyBytesToSegment(Bytes, s);
            return new LinearClusterizer(s, 512);
        }

        static byte[] Read(IClusterSpace Space, ulong Start, uint Count)
        {
            Segment s = new Segment(Count * Space.ClusterSize);
            Space.ReadClusters(Start, Count, s);
            return Helper.CopyBytesFromSegment(s);
        }

        static ExtentList Extents(params ulong[] VcnLengthTag)
        {
            ExtentList list = new ExtentList();
            // Arguments come in triples of VCN, length and LCN (or Sparse).
            for (int i = 0; i < VcnLengthTag.Length; i += 3)
                list.Add(new Extent(VcnLengthTag[i], VcnLengthTag[i + 1], VcnLengthTag[i + 2]));
            return list;
        }

        [Fact]
        public void RunListDecodesSparseAndNegativeDeltas()
        {
            byte[] attr = new byte[0x58];
            BitConverter.GetBytes(0x80).CopyTo(attr, 0);        // $DATA
            BitConverter.GetBytes(0x58).CopyTo(attr, 4);        // record length
            attr[8] = 1;                                        // non-resident
            attr[0x0A] = 0x40;                                  // name offset
            BitConverter.GetBytes(10L).CopyTo(attr, 0x10);      // lowest VCN
            BitConverter.GetBytes((short)0x40).CopyTo(attr, 0x20);
            // 4 at +100, 2 sparse, 3 at -50, 0x1000 at +0x200, 1 at -0x100 (two-byte delta).
            new byte[] { 0x11, 4, 0x64, 0x01, 2, 0x11, 3, 0xCE, 0x22, 0x00, 0x10, 0x00, 0x02, 0x21, 1, 0x00, 0xFF, 0 }.CopyTo(attr, 0x40);
            Segment seg = new Segment((uint)attr.Length);
            Helper.CopyBytesToSegment(attr, seg);
            // VCNs accumulate from the lowest VCN 10 by each run's length: 10, 14, 16, 19, 0x1013.
            // LCN offsets are deltas from the previous real run: 100, then 100 − 50 = 50, 50 +
            // 0x200 = 562 and 562 − 0x100 = 306. The sparse run moves nothing.
            ExtentList runs = new NTFSNonResidentTransport(seg, 0).Extents;
            Assert.Equal(new[] { new Extent(10, 4, 100), new Extent(14, 2, Sparse), new Extent(16, 3, 50),
                new Extent(19, 0x1000, 562), new Extent(0x1013, 1, 306) },
                Enumerable.Range(0, runs.Count).Select(i => runs[i]).ToArray());
        }

        [Fact]
        public void MappedSpaceReadsZerosInSparseExtent()
        {
            byte[] volume = new byte[8 * 512];
            // Cluster k of the volume is filled with byte k + 1, so each cluster that is read
            // shows where it came from.
            for (int i = 0; i < volume.Length; i++)
                volume[i] = (byte)(i / 512 + 1);
            // VCN 0-1 at LCN 5, VCN 2-4 sparse, VCN 5 at LCN 1.
            MappedClusterSpace space = new MappedClusterSpace(Clusters(volume), Extents(0, 2, 5, 2, 3, Sparse, 5, 1, 1));
            // ClusterCount is the sum of the extent lengths: 2 + 3 + 1 = 6.
            Assert.Equal(6UL, space.ClusterCount);
            byte[] read = Read(space, 0, 6);
            byte[] expected = new byte[6 * 512];
            // VCNs 0 and 1 come from LCNs 5 and 6 (bytes 6 and 7), and VCN 5 comes from LCN 1
            // (byte 2); the sparse VCNs 2-4 stay zero.
            for (int i = 0; i < 512; i++)
            {
                expected[i] = 6;
                expected[512 + i] = 7;
                expected[5 * 512 + i] = 2;
            }
            Assert.Equal(expected, read);
            // VCN 6 lies past the map, so reading it throws.
            Assert.Throws<SpaceException>(() => Read(space, 6, 1));
        }

        [Fact]
        public void CompressedSpaceDecompressesLZNT1Units()
        {
            // Unit 0 (VCN 0-15): 9 clusters of LZNT1 data, then 7 sparse clusters. Its first chunk
            // is compressed: literals "ABCD", a copy of 5 from 4 back, literals "xyz", a copy of 4
            // from 3 back, then a copy of 4080 from 16 back. Its second chunk is stored.
            // Unit 1 (VCN 16-31) is stored plainly, unit 2 (VCN 32-47) is all sparse.
            byte[] volume = new byte[(9 + 16) * 512];
            byte[] chunk = { 0x0E, 0xB0, 0x10, (byte)'A', (byte)'B', (byte)'C', (byte)'D', 0x02, 0x30,
                (byte)'x', (byte)'y', (byte)'z', 0x03, 0x01, 0x20, 0xED, 0xFF, 0xFF, 0x3F };
            chunk.CopyTo(volume, 0);
            byte[] expected = new byte[48 * 512];
            byte[] pattern = Encoding.ASCII.GetBytes("ABCDABCDAxyzxyzx");
            // Builds the raw volume and the expected 48 clusters together. The 16-byte pattern
            // fills bytes 0-4095. The stored second chunk sits right after the compressed one in
            // the volume and becomes bytes 4096-8191. Unit 1 is copied from volume cluster 9 to
            // bytes 8192-16383. Unit 2, bytes 16384-24575, stays zero.
            for (int i = 0; i < 4096; i++)
            {
                expected[i] = pattern[i % 16];
                volume[chunk.Length + i] = expected[4096 + i] = (byte)(i * 7 + 3);
                volume[9 * 512 + i] = expected[8192 + i] = (byte)(i / 3);
                volume[9 * 512 + 4096 + i] = expected[8192 + 4096 + i] = (byte)(i ^ 0x5A);
            }
            // Unit 0 has 9 clusters at LCN 0 followed by 7 sparse ones; unit 1 is 16 clusters at
            // LCN 9; unit 2 is wholly sparse.
            ExtentList map = Extents(0, 9, 0, 9, 7, Sparse, 16, 16, 9, 32, 16, Sparse);
            NTFSCompressedSpace space = new NTFSCompressedSpace(Clusters(volume), map, 4);

            // After the full read, VCNs 10-21 (the last six clusters of unit 0 and the first six
            // of unit 1) must equal the same slice of the expected bytes.
            Assert.Equal(expected, Read(space, 0, 48));
            // A read starting inside the compressed unit and ending inside the stored one.
            Assert.Equal(expected.Skip(10 * 512).Take(12 * 512).ToArray(), Read(space, 10, 12));
        }
    }
}
