/*
 * Tests FSScanner, FSScannerContext, ContextBuilder and ScannerMFTEnumerator against scan.img.
 * ScannedImage is an xUnit class fixture, built once for all ScanTests. It scans the whole image
 * with all thirteen validators and keeps the raw bytes, so tests can find expected sectors by
 * searching for a magic value. Tests that check pausing, stopping or the context builder make
 * their own space, context and scanner instead of reusing the fixture's. Expected sectors follow
 * the image layout: FAT12 at 2048, NTFS at 4096, FAT32 at 36864, and signatures planted at fixed
 * sectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Common;
using NetFSTools;
using Xunit;

namespace Tests
{
    /// <summary>
    /// tests/images/scan.img (tests/make-images.sh scan), scanned once by FSScanner with every validator.
    /// </summary>
    public class ScannedImage
    {
        /// <summary>
        /// Starting sectors of the three volumes in the image.
        /// </summary>
        public const uint FAT12Start = 2048, NTFSStart = 4096, FAT32Start = 36864;
        // Planted signature sectors, in the order of the signature validators in Validators().
        public static readonly uint[] Planted = { 100, 200, 300, 400, 500, 600, 700, 800 };
        /// <summary>
        /// Sector of a GIF signature that lies in the last buffer the scanner reads.
        /// </summary>
        public const uint LastBufferGif = 114000;

        public readonly string ImagePath;
        public readonly byte[] Bytes;
        public readonly FSScannerContext Context;
        /// <summary>
        /// The number of structures found, taken after the scan completes. The pause and stop tests
        /// compare against it.
        /// </summary>
        public readonly uint StructuresFound;

        public ScannedImage()
        {
            ImagePath = TestImages.Path("scan");
            Bytes = File.ReadAllBytes(ImagePath);

            // Contexts here use 512-byte sectors, the same as the space.
            Context = new FSScannerContext(OpenSpace(), 512);
            FSScanner Scanner = NewScanner(Context);
            Scanner.Start();
            Scanner.WaitCompletion();
            StructuresFound = Scanner.StructuresFound;
        }

        public ILinearSpace OpenSpace()
        {
            return new OSFileSpace(ImagePath, OSFileOpenMode.omReadOnly, 512);
        }

        public static List<FSStructureValidator> Validators()
        {
            return new List<FSStructureValidator> {
                new EXEValidator(), new JpegValidator(), new GifValidator(), new RarValidator(), new ZipValidator(),
                new BmpValidator(), new DocXlsValidator(), new LibValidator(), new MFTRecordValidator(),
                new INDXRecordValidator(), new FAT12BootSectorValidator(), new FAT16BootSectorValidator(),
                new FAT32BootSectorValidator() };
        }

        public static FSScanner NewScanner(FSScannerContext Context)
        {
            FSScanner Scanner = new FSScanner(Context, 1000);
            foreach (FSStructureValidator v in Validators())
                Scanner.RegisterStructureValidator(v);
            return Scanner;
        }

        /// <summary>Sectors of the image that start with the given 4-byte magic.</summary>
        public List<uint> SectorsWithMagic(string Magic)
        {
            List<uint> r = new List<uint>();
            // Steps one sector at a time. The test i + 4 <= Length keeps all four compared bytes
            // inside the array, and the sector number is i / 512.
            for (int i = 0; i + 4 <= Bytes.Length; i += 512)
                if (Bytes[i] == Magic[0] && Bytes[i + 1] == Magic[1] && Bytes[i + 2] == Magic[2] && Bytes[i + 3] == Magic[3])
                    r.Add((uint)(i / 512));
            return r;
        }

        public List<uint> Sectors(EStructureClass Class, Type ValidatorType)
        {
            // Sectors of the structures of one class that were recorded by one validator type, in
            // the context's order.
            return Context.EnumStructures(Class, ValidatorType).Select(s => s.Sector).ToList();
        }
    }

    public class ScanTests : IClassFixture<ScannedImage>
    {
        readonly ScannedImage Image;

        public ScanTests(ScannedImage Image)
        {
            this.Image = Image;
        }

        [Fact]
        public void ScannerRecordsSignaturesAndStructuresAtTheirSectors()
        {
            FSScannerContext c = Image.Context;
            // The list at index i of FileSignatureSectors belongs to the i-th signature validator,
            // and Planted is in the same order.
            for (int i = 0; i < ScannedImage.Planted.Length; i++)
                Assert.Contains(ScannedImage.Planted[i], c.FileSignatureSectors[i].EnumItems());
            // The last read buffer is scanned too.
            Assert.Contains(ScannedImage.LastBufferGif, c.FileSignatureSectors[2].EnumItems());

            // Every sector that starts with "FILE" must be recorded as an MFT record, in the same
            // order.
            Assert.Equal(Image.SectorsWithMagic("FILE"), Image.Sectors(EStructureClass.NTFS, typeof(MFTRecordValidator)));
            Assert.Equal(new uint[] { ScannedImage.FAT12Start, ScannedImage.FAT32Start, ScannedImage.FAT32Start + 6 },
                c.EnumStructures(EStructureClass.PartitionFS).Select(s => s.Sector));
            // The total is the number of NTFS structures plus the three partition boot-sector
            // structures checked above.
            Assert.Equal((uint)(c.StructuresByClass[EStructureClass.NTFS].Count + 3), Image.StructuresFound);
        }

        [Fact]
        public void ScannerPausesResumesAndStops()
        {
            FSScannerContext c = new FSScannerContext(Image.OpenSpace(), 512);
            FSScanner Scanner = ScannedImage.NewScanner(c);
            Scanner.Start();
            // Busy-waits until the reader has moved, so the pause lands in the middle of the scan.
            while (Scanner.CurrentScannerPosition == 0)
                Thread.Sleep(1);
            Scanner.Pause();
            uint Found = Scanner.StructuresFound;
            ulong Position = Scanner.CurrentScannerPosition;
            Thread.Sleep(300);
            Assert.Equal(Found, Scanner.StructuresFound);
            // The reader may still count the one read it had under way (a 5 MiB buffer).
            Assert.InRange(Scanner.CurrentScannerPosition, Position, Position + 5 * 1024 * 1024);
            Scanner.Resume();
            Scanner.WaitCompletion();
            // After Resume the scan finds the same total as the full scan done by the fixture.
            Assert.Equal(Image.StructuresFound, Scanner.StructuresFound);

            Scanner = ScannedImage.NewScanner(new FSScannerContext(Image.OpenSpace(), 512));
            Scanner.Start();
            // Stop right after Start must end the job with status Stopped, having found fewer
            // structures.
            Scanner.Stop();
            Scanner.WaitCompletion();
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Stopped, Scanner.CompleteonStatus);
            Assert.True(Scanner.StructuresFound < Image.StructuresFound);
        }

        [Fact]
        public void ContextSavesLoadsAndValidates()
        {
            FSScannerContext c = Image.Context;
            MemoryStream m = new MemoryStream();
            c.Save(m);
            m.Position = 0;
            // The context is loaded from the saved stream over the same space, and every list must
            // come back the same.
            FSScannerContext l = new FSScannerContext(m, c.Space);

            Assert.Equal(c.SectorSize, l.SectorSize);
            Assert.Equal(c.Validators.Select(v => v.GetType()), l.Validators.Select(v => v.GetType()));
            foreach (EStructureClass k in c.StructuresByClass.Keys)
                Assert.Equal(c.EnumStructures(k).Select(s => Tuple.Create(s.Sector, s.ValidatorIndex, s.Tag)),
                    l.EnumStructures(k).Select(s => Tuple.Create(s.Sector, s.ValidatorIndex, s.Tag)));
            foreach (int k in c.FileSignatureSectors.Keys)
                Assert.Equal(c.FileSignatureSectors[k].EnumItems(), l.FileSignatureSectors[k].EnumItems());
            Assert.Equal(c.EnumDirectorySignatures(typeof(INDXRecordValidator)).Select(d => d.Sector),
                l.EnumDirectorySignatures(typeof(INDXRecordValidator)).Select(d => d.Sector));

            Assert.True(c.Validate() > 0);
            // A fresh context validates nothing, while the scanned one validates at least one
            // sector.
            Assert.Equal(0, new FSScannerContext(c.Space, 512).Validate());
            // Over a blank space no recorded sector validates any more.
            Segment Blank = new Segment((uint)Image.Bytes.Length);
            Blank.FillZero(0, (uint)Image.Bytes.Length);
            m.Position = 0;
            Assert.Equal(0, new FSScannerContext(m, Blank).Validate());

            // A stream that holds another type is refused before an object of it is made.
            m = new MemoryStream();
            // The stream holds a serialized Version. Loading it must throw SerializationException.
            new BinaryFormatter().Serialize(m, new Version(1, 2));
            m.Position = 0;
            Assert.Throws<SerializationException>(() => new FSScannerContext(m, c.Space));
        }

        [Fact]
        public void ContextEnumeratesWhatTheScanFilled()
        {
            FSScannerContext c = Image.Context;
            Assert.Equal(new uint[] { ScannedImage.FAT12Start }, Image.Sectors(EStructureClass.PartitionFS, typeof(FAT12BootSectorValidator)));
            Assert.Empty(Image.Sectors(EStructureClass.NTFS, typeof(INDXRecordValidator)));

            List<uint> Indx = Image.SectorsWithMagic("INDX");
            // INDX records are kept as directory signatures, not as NTFS structures.
            Assert.Equal(Indx, c.EnumDirectorySignatures(typeof(INDXRecordValidator)).Select(d => d.Sector));
            // Placements come from the MFT records (LCN times cluster size), so they are relative to the volume.
            Assert.Contains(Indx[0] - ScannedImage.NTFSStart, c.EnumDirectoryPlacements(typeof(INDXRecordValidator)));
            // Index 1 is JpegValidator. This is the one JPEG signature inside the NTFS volume,
            // between sectors 4096 and 36864.
            uint Photo = c.FileSignatureSectors[1].EnumItems().Single(s => s > ScannedImage.NTFSStart && s < ScannedImage.FAT32Start);
            Assert.Contains(Photo - ScannedImage.NTFSStart, c.FilePlacementSectors[1].EnumItems());

            // photo.jpg's record in a buffer that ends where the record ends still gives its file information.
            uint Record = Image.SectorsWithMagic("FILE").First(r => Encoding.Unicode.GetString(Image.Bytes, (int)r * 512, 1024).Contains("photo.jpg"));
            Segment Entry = new Segment(1024);
            Helper.CopyBytesToSegment(Image.Bytes.Skip((int)Record * 512).Take(1024).ToArray(), Entry);
            bool IsDirectory = false, IsDeleted = false;
            string Name = null;
            ulong Start = 0;
            uint ClusterSize = 0, Skip = 0;
            int Preferred = -1;
            // Only the returned flag and the name are checked. The other ref results are not
            // asserted.
            Assert.True(new MFTRecordValidator().GetFileBaseInformation(Entry, 0, c, ref IsDirectory, ref IsDeleted, ref Name, ref Start, ref ClusterSize, ref Skip, ref Preferred));
            Assert.Equal("photo.jpg", Name);
        }

        [Fact]
        public void ContextBuilderScansThenFindsFATPartitions()
        {
            FSScannerContext c = new FSScannerContext(Image.OpenSpace(), 512);
            FATPartitionFinder Finder = new FATPartitionFinder(c);
            ContextBuilder b = new ContextBuilder(c, ScannedImage.Validators(), new List<PartitionFinder> { Finder });
            List<Tuple<uint, uint, ulong>> Reports = new List<Tuple<uint, uint, ulong>>();
            // The builder reports from its own thread, so each tuple (action, percent, speed) is
            // added under a lock.
            b.OnReportNotify += s => { lock (Reports) Reports.Add(Tuple.Create(b.CurrentAction, b.CurrentActionPercent, b.ScannerSpeed)); };
            Assert.Equal(0ul, b.CurrentScannerPosition);
            // A pause at once reaches the scanner before its reader has started; the reader runs ahead.
            b.Start();
            b.Pause();
            while (b.CurrentScannerPosition == 0)
                Thread.Sleep(1);
            b.Resume();
            b.WaitCompletion();

            // The FAT finder finds the FAT12 and FAT32 volumes, each with its start and sector
            // count. It does not find the NTFS volume.
            Assert.Equal(new[] { "2048 2048 FAT12Partition", "36864 69632 FAT32Partition" },
                b.Context.Partitions.EnumItems().Select(p => p.StartingSector + " " + p.SectorCount + " " + p.PartitionType));
            lock (Reports)
            {
                // Action 1 must have reported a nonzero percent and speed, and action 2 must have
                // been reported at least once.
                Assert.Contains(Reports, r => r.Item1 == 1 && r.Item2 > 0 && r.Item3 > 0);
                Assert.Contains(Reports, r => r.Item1 == 2);
            }

            c = new FSScannerContext(Image.OpenSpace(), 512);
            Finder = new FATPartitionFinder(c);
            b = new ContextBuilder(c, ScannedImage.Validators(), new List<PartitionFinder> { Finder });
            b.Start();
            // Stopping once the scan has found something leaves the finder Idle and adds no
            // partitions.
            while (b.StructuresFound == 0)
                Thread.Sleep(1);
            b.Stop();
            b.WaitCompletion();
            Assert.Equal(ManageableThreadJobState.Idle, Finder.State);
            Assert.Equal(0, c.Partitions.Count);
            Assert.True(b.StructuresFound < Image.StructuresFound);
        }

        [Fact]
        public void ScannerMFTEnumeratorYieldsTheRecordsOfTheScan()
        {
            List<uint> Mft = Image.Sectors(EStructureClass.NTFS, typeof(MFTRecordValidator));
            List<NTFSFileEntry> Entries = new ScannerMFTEnumerator(Image.Context, 512).EnumEntries().ToList();
            // Each entry's Tag is the sector of its MFT record, in the scan's order.
            Assert.Equal(Mft.Select(s => (ulong)s), Entries.Select(e => e.Tag));
            // DetermineFileName gives both system names ($MFT) and user file names, including
            // inner.txt.
            List<string> Names = Entries.Select(e => e.DetermineFileName()).ToList();
            Assert.Contains("$MFT", Names);
            Assert.Contains("photo.jpg", Names);
            Assert.Contains("big.txt", Names);
            Assert.Contains("inner.txt", Names);
        }
    }
}
