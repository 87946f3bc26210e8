/*
 * Opens the image read-only with 512-byte sectors and runs its stages strictly one after another,
 * each job waited on before the next starts. The stages are the partition list, a checker whose
 * messages go to the console, and a root listing for each NTFS partition. With a folder argument
 * there is then one MFT-record scan of the whole image and one recovery job per NTFS partition.
 * The scan must finish first, because every partition's block is built from the MFT records held
 * in that one shared scanner context.
 */
using System;
using System.IO;
using System.Linq;
using NetFSTools;

namespace DiskTool
{
    /// <summary>
    /// DiskTool IMAGE [FOLDER]: lists the partitions of a disk image, checks them, lists the root
    /// directory of each NTFS volume and, given a folder, recovers into FOLDER/START_SECTOR the files
    /// that a scan of the image for MFT records finds on each NTFS partition.
    /// </summary>
    static class Program
    {
        static int Main(string[] Args)
        {
            // Without an image path it prints usage and exits with code 1; nothing is opened.
            if (Args.Length < 1)
            {
                Console.WriteLine("Usage: DiskTool.exe IMAGE [FOLDER]");
                return 1;
            }
            OSFileSpace Disk = new OSFileSpace(Args[0], OSFileOpenMode.omReadOnly, 512);

            Console.WriteLine("Partitions:");
            // Materialised once so the same list serves both the printout and the NTFS filter
            // below.
            PartitionInfo[] Partitions = PartitionTable.EnumPartitions(Disk).ToArray();
            foreach (PartitionInfo P in Partitions)
                Console.WriteLine("  {0} at sector {1}, {2}", P.FriendlyPartitionType, P.StartingSector, P.FriendlyPartitionSize);

            Console.WriteLine("Check:");
            PartitionCheckerJob Checker = new PartitionCheckerJob(Disk, 0);
            // The handler is attached before Start so messages emitted while the job runs reach
            // the console.
            Checker.OnEmit += (Type, Message) => Console.WriteLine("  {0}: {1}", Type, Message);
            Checker.Start();
            // Blocking here keeps the check output ahead of the directory listings.
            Checker.WaitCompletion();

            PartitionInfo[] NTFSPartitions = Partitions.Where(P => P.PartitionType == EPartitionType.NTFSPartition).ToArray();
            foreach (PartitionInfo P in NTFSPartitions)
            {
                Console.WriteLine("Root directory of the NTFS volume at sector {0}:", P.StartingSector);
                // The volume reads through a space bounded by this partition's start sector and
                // sector count rather than the whole disk.
                NTFS_FS Volume = new NTFS_FS(new BoundedClusterSpace(Disk, P.StartingSector, P.SectorCount));
                foreach (NTFSFileNameAttr Name in Volume.Root.EnumDirContents(Volume.Space))
                    Console.WriteLine("  " + Name.FileName);
            }

            // With only an image path the program ends here with 0, so no scan or recovery runs.
            if (Args.Length < 2)
                return 0;
            // The scan covers the whole image once, not each partition, and only the MFT record
            // validator is registered before Start.
            FSScannerContext Context = new FSScannerContext(Disk, 512);
            FSScanner Scanner = new FSScanner(Context, 0);
            Scanner.RegisterStructureValidator(new MFTRecordValidator());
            Scanner.Start();
            Scanner.WaitCompletion();
            foreach (PartitionInfo P in NTFSPartitions)
            {
                // The enumerator reads MFT records from the same context the finished scan filled.
                FileSystemBlock Block = new NTFSBlockBuilder(new ScannerMFTEnumerator(Context, 512)).Build(Disk, P);
                RecoverJob Job = new RecoverJob(0);
                RecoverJob.RecoverAllAutoConfiguration Config = new RecoverJob.RecoverAllAutoConfiguration(Block, Job);
                // Each partition gets its own subfolder named by its start sector, e.g. FOLDER
                // "out" and a partition at sector 2048 give the full path of out/2048.
                Config.RecoverFolderName = Path.Combine(Path.GetFullPath(Args[1]), P.StartingSector.ToString());
                Console.WriteLine("Recovering the NTFS partition at sector {0} into {1}:", P.StartingSector, Config.RecoverFolderName);
                Job.OnRecoverFileOk += (S, B, Item, Name) => Console.WriteLine("  " + Name);
                // The item is cast to FSFileItem to name the file that failed.
                Job.OnRecoverFileError += (S, B, Item, Name, E) => Console.WriteLine("  {0} not recovered: {1}", ((FSFileItem)Item).Name, E.Message);
                Job.Start(Block, Config);
                Job.WaitCompletion();
            }
            return 0;
        }
    }
}
