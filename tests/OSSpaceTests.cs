/*
 * Tests the space classes over temp files and byte arrays of RandomBytes data. It covers
 * OSFileSpace reading, cached reading, writing, open failure and closing, ATADeviceInfo parsing a
 * hand-built identify block, and OSSlicedFileSpace joining part files. It also checks CachedSpace
 * hit and miss counts, LinearSubSpace bounds and LinearSpaceBitmapper lookups. Part, Clusters,
 * Linear, ToSegment and RandomBytes come from NetFSSpaceTests through using static. Open files are
 * counted through /proc/self/fd.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ATADevices.Information;
using Common;
using Mono.Unix;
using NetFSTools;
using Xunit;
using static Tests.NetFSSpaceTests;

namespace Tests
{
    public class OSSpaceTests
    {
        // 20 clusters of 512 bytes and 100 bytes that make no whole cluster.
        readonly byte[] Data = RandomBytes(20 * 512 + 100, 2);

        static string ImageFile(byte[] Data)
        {
            string name = Path.GetTempFileName();
            File.WriteAllBytes(name, Data);
            return name;
        }

        static int OpenDescriptors(string Name)
        {
            // Counts this process's descriptors whose link target equals Name exactly, so a path
            // spelled another way would not match.
            return Directory.GetFiles("/proc/self/fd").Count(fd => UnixPath.TryReadLink(fd) == Name);
        }

        [Fact]
        public void OSFileSpaceReadsAnImageFile()
        {
            string name = ImageFile(Data);
            using (OSFileSpace s = new OSFileSpace(name, OSFileOpenMode.omReadOnly, 512))
            {
                // Size counts every byte, but ClusterCount counts only whole clusters: 10340 bytes
                // give 20.
                Assert.Equal((ulong)Data.Length, s.Size);
                Assert.Equal(20ul, s.ClusterCount);
                // Clusters 3-4 are bytes 1536-2559. The linear read of bytes 700-2099 crosses the
                // cluster boundaries at 1024, 1536 and 2048.
                Assert.Equal(Part(Data, 1536, 1024), Clusters(s, 3, 2));
                byte[] b = new byte[1400];
                LinearSpaceHelpers.ReadData(s, 700, 1400, b);
                Assert.Equal(Part(Data, 700, 1400), b);
            }
            // With a cache of 8-cluster lines, whose last line runs past the 20 clusters.
            using (OSFileSpace s = new OSFileSpace(name, OSFileOpenMode.omReadWrite, 512, 3, 2))
            {
                // With 8-cluster lines from cluster 0, the third line covers clusters 16-23, past
                // the end, and reading 18-19 through it still returns the file's bytes.
                Assert.Equal(Part(Data, 0, 20 * 512), Clusters(s, 0, 20));
                byte[] b = new byte[1024];
                ClusterSpaceHelpers.ReadClusters(s, 18, 2, b);
                Assert.Equal(Part(Data, 18 * 512, 1024), b);
            }
            // Without a default cluster size a plain file has no device geometry.
            using (OSFileSpace s = new OSFileSpace(name, OSFileOpenMode.omReadOnly))
            {
                Assert.Equal("file", s.HDDModel);
                Assert.Equal(0ul, s.Size);
            }
        }

        [Fact]
        public void OSFileSpaceWritesClusters()
        {
            string name = ImageFile(Data);
            byte[] patch = RandomBytes(1024, 3);
            using (OSFileSpace s = new OSFileSpace(name, OSFileOpenMode.omReadWrite, 512))
                s.WriteClusters(4, 2, ToSegment(patch));
            byte[] written = File.ReadAllBytes(name);
            // Clusters 4-5 are bytes 2048-3071; the bytes before and after are unchanged.
            Assert.Equal(Part(Data, 0, 2048).Concat(patch).Concat(Part(Data, 3072, Data.Length)), written);
            using (OSFileSpace s = new OSFileSpace(name, OSFileOpenMode.omReadOnly, 512))
            {
                // On a read-only space a write in range throws SpaceIOException, while clusters
                // 19-20 reach past the last cluster (19) and throw the range error instead.
                Assert.Throws<SpaceIOException>(() => s.WriteClusters(4, 2, ToSegment(patch)));
                Assert.Throws<SpaceAccessViolationException>(() => s.WriteClusters(19, 2, ToSegment(patch)));
            }
        }

        [Fact]
        public void OSFileSpaceOpenFailsOnAMissingFileAndDisposeCloses()
        {
            Exception e = Assert.Throws<Exception>(() => new OSFileSpace("/nonexistent/disk.img", OSFileOpenMode.omReadOnly, 512));
            // The message carries the path and the system error number, 2 for a missing file.
            Assert.StartsWith("Cannot open device: /nonexistent/disk.img, Code=2", e.Message);
            string name = ImageFile(Data);
            OSFileSpace s = new OSFileSpace(name, OSFileOpenMode.omReadOnly, 512);
            // There is exactly one descriptor while the space is open and none after Dispose.
            Assert.Equal(1, OpenDescriptors(name));
            s.Dispose();
            Assert.Equal(0, OpenDescriptors(name));
        }

        static void PutString(ushort[] Words, int First, int Count, string Text)
        {
            // Pads with spaces to 2 × Count characters; each word holds two characters, the first
            // in the high byte, as ATA identify strings do.
            Text = Text.PadRight(Count * 2);
            for (int i = 0; i < Count; i++)
                Words[First + i] = (ushort)(Text[2 * i] << 8 | Text[2 * i + 1]);
        }

        static ATADeviceInfo Identify(ushort[] Words)
        {
            byte[] b = new byte[512];
            // Copies the 256 words in host byte order into 512 bytes and marshals them into an
            // IdSector.
            Buffer.BlockCopy(Words, 0, b, 0, 512);
            IdSector id = (IdSector)Marshal.PtrToStructure(ToSegment(b).Data, typeof(IdSector));
            return new ATADeviceInfo(id);
        }

        [Fact]
        public void ATADeviceInfoReadsAnIdentifyBlock()
        {
            ushort[] w = new ushort[256];
            PutString(w, 10, 10, "SN-0042");
            PutString(w, 27, 20, "ACME DISK 1000");
            // Words 60-61 hold the 28-bit count 0x0FFFFFFF. Bit 10 of word 83 marks 48-bit
            // support, so words 100-103 give 0x000112345678. Word 106 flags a logical sector size,
            // which word 117 gives as 2048 words, that is 4096 bytes.
            w[60] = 0xFFFF; w[61] = 0x0FFF;
            w[83] = 0x400; w[100] = 0x5678; w[101] = 0x1234; w[102] = 0x0001;
            w[106] = 0x5000; w[117] = 2048;
            ATADeviceInfo info = Identify(w);
            Assert.Equal("ACME DISK 1000", info.Model);
            Assert.Equal("SN-0042", info.Serial);
            Assert.Equal(0x000112345678ul, info.SectorCount);
            Assert.Equal(4096u, info.SectorSize);

            // No 48-bit addressing and no sector size word: the 28-bit count and 512 bytes.
            w[83] = 0; w[106] = 0;
            info = Identify(w);
            Assert.Equal(0x0FFFFFFFul, info.SectorCount);
            Assert.Equal(512u, info.SectorSize);
        }

        [Fact]
        public void OSSlicedFileSpaceReadsSlicesAsOneImage()
        {
            string name = ImageFile(Part(Data, 0, 4096));
            // Slices are 4096 bytes: the base file holds bytes 0-4095, .part001 holds 4096-8191
            // and .part002 holds the rest of Data.
            File.WriteAllBytes(name + ".part001", Part(Data, 4096, 4096));
            File.WriteAllBytes(name + ".part002", Part(Data, 8192, Data.Length));
            using (OSSlicedFileSpace s = new OSSlicedFileSpace(name, 4096, Data.Length, 512))
            {
                Assert.Equal(20ul, s.ClusterCount);
                Assert.Equal(Part(Data, 0, 20 * 512), Clusters(s, 0, 20));
                // Clusters 7-8 (bytes 3584-4607) and the linear read of bytes 4000-4199 both cross
                // the first slice boundary.
                Assert.Equal(Part(Data, 7 * 512, 1024), Clusters(s, 7, 2));
                Assert.Equal(Part(Data, 4000, 200), Linear(s, 4000, 200));
                // Each part file is opened once, and closed with the space.
                for (int i = 0; i < 3; i++)
                    Assert.Equal(Part(Data, 8192, 512), Clusters(s, 16, 1));
                Assert.Equal(1, OpenDescriptors(name + ".part002"));
            }
            Assert.Equal(0, OpenDescriptors(name + ".part002"));
            // Clusters of 2048 bytes: clusters 1 and 2 span the first two parts.
            using (OSSlicedFileSpace s = new OSSlicedFileSpace(name, 4096, Data.Length, 2048))
                Assert.Equal(Part(Data, 2048, 4096), Clusters(s, 1, 2));
        }

        [Fact]
        public void CachedSpaceCountsHitsAndMisses()
        {
            // Two lines of 4 clusters each.
            CachedSpace c = new CachedSpace(new LinearClusterizer(ToSegment(Data), 512), 2, 2);
            Assert.Equal(Part(Data, 512, 1024), Clusters(c, 1, 2));
            Assert.Equal(Part(Data, 0, 2048), Clusters(c, 0, 4));
            Assert.Equal(Part(Data, 1536, 1536), Clusters(c, 3, 3));
            Assert.Equal(2ul, c.CacheHits);
            Assert.Equal(2ul, c.CacheMiss);
            // Line 2 takes the place of line 0, the least recently used, so line 0 misses again.
            Assert.Equal(Part(Data, 4096, 512), Clusters(c, 8, 1));
            Assert.Equal(Part(Data, 0, 512), Clusters(c, 0, 1));
            Assert.Equal(2ul, c.CacheHits);
            Assert.Equal(4ul, c.CacheMiss);
        }

        [Fact]
        public void LinearSubSpaceIsAWindowOfItsSpace()
        {
            LinearSubSpace sub = new LinearSubSpace(ToSegment(Data), 1000, 3000);
            // The window starts at byte 1000 and is 3000 bytes long, so its offset 100 is Data
            // byte 1100. A read of 2900 + 200 passes its end, and a window at 10000 of 1000 bytes
            // passes the end of the 10340-byte segment.
            Assert.Equal(Part(Data, 1100, 200), Linear(sub, 100, 200));
            Assert.Throws<SpaceAccessViolationException>(() => sub.ReadData(2900, 200, new Segment(200)));
            Assert.Throws<SpaceException>(() => new LinearSubSpace(ToSegment(Data), 10000, 1000));
        }

        [Fact]
        public void LinearSpaceBitmapperFindsBitsAcrossWindows()
        {
            // Set bits at bytes 10000, 135000 and 150000; windows are 64 KiB from a 4 KiB boundary,
            // and the one that ends the 200000 bytes is partial.
            byte[] b = new byte[200000];
            b[10000] = 0x01;
            b[135000] = 0x01;
            b[150000] = 0x80;
            LinearSpaceBitmapper m = new LinearSpaceBitmapper(ToSegment(b));
            // Bits run least significant first within each byte. Byte 10000 bit 0 is bit 80000,
            // byte 135000 bit 0 is bit 1080000, and the 0x80 of byte 150000 is bit 1200007. 200000
            // bytes give 1600000 bits.
            Assert.Equal(1600000ul, m.BitCount);
            Assert.True(m.BitState(80000));
            Assert.False(m.BitState(80001));
            Assert.True(m.BitState(1200007));
            // Asked again after a lookup far beyond it, bit 80000 gives the same answer.
            Assert.True(m.BitState(80000));

            ulong pos = 0;
            // FindBitFrom includes the start bit and writes the first match to pos. From 80001 it
            // must pass many bytes with no set bit to reach 1080000, and no set bit follows
            // 1200007.
            Assert.True(m.FindBitFrom(0, true, ref pos));
            Assert.Equal(80000ul, pos);
            Assert.True(m.FindBitFrom(80001, true, ref pos));
            Assert.Equal(1080000ul, pos);
            Assert.True(m.FindBitFrom(1080001, true, ref pos));
            Assert.Equal(1200007ul, pos);
            Assert.False(m.FindBitFrom(1200008, true, ref pos));
            // Searching for a clear bit from 80000 gives the next bit, 80001.
            Assert.True(m.FindBitFrom(80000, false, ref pos));
            Assert.Equal(80001ul, pos);
            // Bit 1600000 is one past the last, so both calls throw.
            Assert.Throws<SpaceAccessViolationException>(() => m.BitState(1600000));
            Assert.Throws<SpaceAccessViolationException>(() => m.FindBitFrom(1600000, true, ref pos));
        }
    }
}
