/*
 * Tests FAT boot-sector detection and FATCheckerJob on the fat12, fat16, fat32 and non-FAT test
 * images. A boot sector is read as one cluster and handed to FATBootSector.CreateFATBootSector,
 * which returns the matching subclass or null. The checker tests run a job to its end through
 * TestImages.Run and inspect its error messages and its final action and percent. Wrapping the
 * image in BoundedClusterSpace makes reads of the later structures fail.
 */
using System;
using System.Linq;
using Common;
using NetFSTools;
using Xunit;
using MsgType = NetFSTools.BaseSpaceCheckerJob.ESpaceCheckerMessageType;

namespace Tests
{
    public class FATBootSectorTests
    {
        /// <summary>
        /// The buffer holds one 512-byte cluster, so the space must use 512-byte clusters.
        /// </summary>
        static Segment Sector(IClusterSpace Space, ulong Number)
        {
            Segment s = new Segment(512);
            Space.ReadClusters(Number, 1, s);
            return s;
        }

        [Fact]
        public void CreateFATBootSectorTellsTheFATType()
        {
            FATBootSector fat12 = FATBootSector.CreateFATBootSector(Sector(TestImages.Open("fat12"), 0));
            FATBootSector fat16 = FATBootSector.CreateFATBootSector(Sector(TestImages.Open("fat16"), 0));
            FATBootSector fat32 = FATBootSector.CreateFATBootSector(Sector(TestImages.Open("fat32"), 0));
            Assert.IsType<FAT12BootSector>(fat12);
            Assert.IsType<FAT16BootSector>(fat16);
            Assert.IsType<FAT32BootSector>(fat32);
            fat12.Initialize();
            fat16.Initialize();
            fat32.Initialize();
            Assert.Equal(2048, fat12.NumberOfSectors);
            Assert.Equal(6144, fat16.NumberOfSectors);
            Assert.Equal(69632, fat32.NumberOfSectors);

            Assert.Null(FATBootSector.CreateFATBootSector(Sector(TestImages.Open("disk-mixed"), 63)));   // NTFS
        }
    }

    public class FATCheckerJobTests
    {
        // FAT12 takes FAT16's path: a root directory of fixed size; FAT32's is a cluster chain.
        [Theory]
        [InlineData("fat16")]
        [InlineData("fat32")]
        public void AGoodVolumeHasNoError(string Image)
        {
            FATCheckerJob job = new FATCheckerJob(TestImages.Open(Image), 0);
            Assert.Empty(TestImages.Run(job));
            Assert.Equal(2u, job.CurrentAction);
            Assert.Equal(100u, job.CurrentActionPercent);
        }

        // fat16: FATs at sectors 1 and 25 (24 sectors each), root directory at 49.
        // fat32: FATs at 32 and 568 (536 sectors each), root directory cluster 2 at sector 1104.
        [Fact]
        public void AVolumeCutShortReportsTheUnreadableParts()
        {
            // Cuts the image to its first sectors and keeps only the error text before the first
            // full stop, dropping the details. With 30 sectors of fat16, FAT copy 1 (sectors 1-24)
            // still reads, but copy 2 (25-48) and the root at 49 do not. With 1104 sectors of
            // fat32, both FATs fit (32-1103) and only the root at 1104 is lost.
            Func<string, ulong, string[]> errors = (image, sectors) => TestImages.Run(
                new FATCheckerJob(new BoundedClusterSpace(TestImages.Open(image), 0, sectors), 0))
                .Of(MsgType.fscmtError).Select(m => m.Substring(0, m.IndexOf('.'))).ToArray();
            Assert.Equal(new[] { "Error reading FAT copy 2", "Error reading root directory" }, errors("fat16", 30));
            Assert.Equal(new[] { "Error reading root directory" }, errors("fat32", 1104));
        }

        [Fact]
        public void ASectorThatIsNotFATEndsTheCheck()
        {
            FATCheckerJob job = new FATCheckerJob(TestImages.Open("disk-blank"), 0);
            Assert.Equal(new[] { "The boot sector is not a FAT boot sector." }, TestImages.Run(job).Of(MsgType.fscmtError));
            // Once the boot sector is rejected, the job stops in action 1, where a full check ends
            // in action 2.
            Assert.Equal(1u, job.CurrentAction);
        }
    }
}
