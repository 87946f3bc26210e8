using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    public class PartitionTable
    {
        private enum PartitionAddressScheme
        {
            pasStandard, // CHS-based scheme
            pas0F, // CHS-LBA combined scheme
        };

        /// <summary>
        /// Maps a raw partition type byte to the internal type and status; any byte not listed,
        /// including 0x05, comes back as unknown with status Good.
        /// </summary>
        private static void
        __PartitionByte2TypeStatus(byte PT, out EPartitionType PartitionType, out EPartitionStatus Status)
        {
            Status = EPartitionStatus.Good;
            PartitionType = EPartitionType.UNKPartition;
            switch (PT)
            {
                case 0x01:
                case 0x11:
                    PartitionType = EPartitionType.FAT12Partition;
                    break;
                case 0x04: // FAT16,CHS
                case 0x06: // FATBIG,CHS
                case 0x0E: // FATBIG,LBA
                case 0x14: // FAT16,CHS,Hidden
                case 0x16: // FATBIG,CHS,Hidden
                case 0x86:
                case 0x90: // CHS,Free FAT16
                case 0x92: // LBA,Free FAT16
                case 0x9A: // LBA,Free FAT16
                case 0x1E:
                case 0x24:
                    PartitionType = EPartitionType.FAT16Partition;
                    break;
                case 0x0B: // FAT32 partition
                case 0x0C: // FAT32 partition
                case 0x1B: // FAT32 partition
                case 0x1C: // FAT32 partition
                case 0x8B: // FAT32 partition
                case 0x8C: // FAT32 partition
                case 0x97: // FAT32 partition LBA
                case 0x98: // FAT32 partition LBA
                    PartitionType = EPartitionType.FAT32Partition;
                    break;
                case 0x05: // Extended (CHS)
                    break; // This partition type is not supported yet!
                case 0x07:
                case 0x87:
                    PartitionType = EPartitionType.NTFSPartition; break;
                case 0xC7: // Windows NT Permanent Swap
                    // A swap area is reported as NTFS but marked Average rather than Good.
                    PartitionType = EPartitionType.NTFSPartition; Status = EPartitionStatus.Average; break;

            };
        }

        private static IEnumerable<PartitionInfo>
        __EnumPartitionsRecursive(IClusterSpace DiskSpace, uint AbsoluteMbrSector, uint ExtendedBaseSector, PartitionAddressScheme AddressScheme)
        {
            // The shared visited set lets nested calls see sectors read by earlier ones, so a
            // chain of records that points back into itself stops instead of recursing forever.
            return __EnumPartitionsRecursive(DiskSpace, AbsoluteMbrSector, ExtendedBaseSector, AddressScheme, new HashSet<uint>());
        }

        private static IEnumerable<PartitionInfo>
        __EnumPartitionsRecursive(IClusterSpace DiskSpace, uint AbsoluteMbrSector, uint ExtendedBaseSector, PartitionAddressScheme AddressScheme, HashSet<uint> VisitedSectors)
        {
            //
            // read master ond/or subordinate partition records. first call is always recursive for the master boot record partiton table
            //

            // each partition record sector is read only once per enumeration
            if (!VisitedSectors.Add(AbsoluteMbrSector))
                yield break;

            // One cluster is read as one sector, so this assumes the space's cluster is a single
            // disk sector.
            Segment Sector = new Segment(DiskSpace.ClusterSize);
            DiskSpace.ReadClusters(AbsoluteMbrSector, 1, Sector);
            MBR mbr = new MBR(Sector);

            // One bad record anywhere in the chain throws and ends the whole enumeration,
            // including partitions not yet yielded.
            if (!mbr.IsValidMBR())
                throw new PartitionTableError("Invalid MBR/EBR sector " + AbsoluteMbrSector);

            // A partition record always holds exactly four entries; each is looked at in order.
            for (int i = 0; i < 4; i++)
            {
                MBR.SPartitionEntry PE = mbr.Entries[i];

                // check for extended partition type
                if (PE.partition_type == 0x05)
                {
                    // convert to LBA address & enum extended partitions
                    if (AddressScheme == PartitionAddressScheme.pasStandard)
                    {
                        PartitionInfo pi = new PartitionInfo();
                        pi.StartingSector = AbsoluteMbrSector + PE.starting_sector;
                        pi.SectorCount = PE.sectors_count;
                        pi.PartitionType = EPartitionType.ExtendedPartition;
                        pi.Status = EPartitionStatus.Good;

                        // The container is yielded before its contents, so callers see an extended
                        // partition ahead of the logical partitions inside it.
                        yield return pi; // append complete information on the found partition

                        // Link entries in nested records count from the start of this extended
                        // partition, as under the 0x0F scheme.
                        foreach (PartitionInfo ep in __EnumPartitionsRecursive(DiskSpace, AbsoluteMbrSector + PE.starting_sector,
                            AbsoluteMbrSector + PE.starting_sector, PartitionAddressScheme.pas0F, VisitedSectors))
                            yield return ep;
                    }
                    else
                    {
                        PartitionInfo pi = new PartitionInfo();
                        pi.StartingSector = ExtendedBaseSector + PE.starting_sector;
                        pi.SectorCount = PE.sectors_count;
                        pi.PartitionType = EPartitionType.ExtendedPartition;
                        pi.Status = EPartitionStatus.Good;

                        yield return pi; // append complete information on the found partition

                        // Under the 0x0F scheme each logical record's start is taken from the base
                        // of the outermost extended partition, not from the current record.
                        foreach (PartitionInfo ep in __EnumPartitionsRecursive(DiskSpace, ExtendedBaseSector + PE.starting_sector,
                            ExtendedBaseSector, AddressScheme, VisitedSectors))
                            yield return ep;
                    }
                    continue;
                }
                if (PE.partition_type == 0x0F)
                {
                    // LBA type extended partition
                    PartitionInfo pi = new PartitionInfo();
                    pi.SectorCount = PE.sectors_count;
                    pi.PartitionType = EPartitionType.ExtendedPartition;
                    pi.StartingSector = AbsoluteMbrSector + PE.starting_sector;
                    pi.Status = EPartitionStatus.Good;

                    yield return pi; // append complete information on the found partition

                    // A 0x0F entry fixes the extended base for everything below it: both the
                    // record to read and the base passed down are its absolute start, e.g. record
                    // at 0 with start 2048 gives base 2048.
                    foreach (PartitionInfo ep in __EnumPartitionsRecursive(DiskSpace, AbsoluteMbrSector + PE.starting_sector,
                        AbsoluteMbrSector + PE.starting_sector, PartitionAddressScheme.pas0F, VisitedSectors))
                        yield return ep;

                    continue;
                }

                // Checked after the extended types, so an extended entry with a zero count is
                // still followed.
                if (PE.sectors_count == 0)
                    continue; // empty partition record, most probably

                // compose an info about the founded partition
                PartitionInfo info = new PartitionInfo();
                info.StartingSector = AbsoluteMbrSector + PE.starting_sector;
                info.SectorCount = PE.sectors_count;

                // convert partition type to our internal format
                EPartitionType partitionType;
                EPartitionStatus status;
                __PartitionByte2TypeStatus(PE.partition_type, out partitionType, out status);
                info.PartitionType = partitionType;
                info.Status = status;

                yield return info;
            };
        }

        // enumerates avalible partitions on HDD
        public static IEnumerable<PartitionInfo> EnumPartitions(IClusterSpace DiskSpace)
        {
            // Reading starts at sector 0 with the standard scheme; the first 0x0F entry switches
            // nested records to the combined one.
            foreach (PartitionInfo pi in __EnumPartitionsRecursive(DiskSpace, 0, 0, PartitionAddressScheme.pasStandard))
                yield return pi; // append complete information on the found partition
        }
    };
}
