using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Turns the MFT records that an enumerator yields into the file items of an NTFS file system block.
    /// </summary>
    public class NTFSBlockBuilder
    {
        /// <summary>
        /// Recover information of a data-bulk item: the VCN range of $DATA that its extension record maps.
        /// </summary>
        public class NTFSDataBulkInformation
        {
            private ulong __LowestVCN;
            private ulong __HighestVCN;

            public NTFSDataBulkInformation(ulong LowestVCN, ulong HighestVCN)
            {
                __LowestVCN = LowestVCN;
                __HighestVCN = HighestVCN;
            }

            public ulong LowestVCN
            {
                get { return __LowestVCN; }
            }

            public ulong HighestVCN
            {
                get { return __HighestVCN; }
            }
        }

        private IMFTEntryEnumerator __Enumerator;

        public NTFSBlockBuilder(IMFTEntryEnumerator Enumerator)
        {
            __Enumerator = Enumerator;
        }

        /// <summary>
        /// Builds the block of the partition from the FILE records whose sector (the entry's Tag) lies in it.
        /// A base record with a name and a default $DATA gives a file item; an extension record gives a
        /// data-bulk item for each non-resident $DATA piece.
        /// </summary>
        public FileSystemBlock Build(IClusterSpace DiskSpace, PartitionInfo Partition)
        {
            List<NTFSFileEntry> Entries = new List<NTFSFileEntry>();
            uint ClusterSize = CommonConstants.CLUSTER_SIZE_UNKNOWN;
            foreach (NTFSFileEntry Entry in __Enumerator.EnumEntries())
            {
                if (Entry.Tag < Partition.StartingSector || Entry.Tag >= Partition.StartingSector + Partition.SectorCount ||
                    Entry.Magic != NTFS_RECORD_TYPES.magic_FILE)
                    continue;
                if (ClusterSize == CommonConstants.CLUSTER_SIZE_UNKNOWN)
                    ClusterSize = Entry.DetermineClusterSize();
                Entries.Add(Entry);
            }
            if (ClusterSize == CommonConstants.CLUSTER_SIZE_UNKNOWN)
                throw new NTFSException("Cluster size not detected for the partition at sector " + Partition.StartingSector);

            List<FSFileItem> Items = new List<FSFileItem>();
            foreach (NTFSFileEntry Entry in Entries)
            {
                if (Entry.IsBaseEntry)
                {
                    string Name = Entry.DetermineFileName();
                    NTFSTransport Data = Entry.DataAttrForName("");
                    if (Name == null || Data == null)
                        continue;
                    ulong Size = Data is NTFSResidentTransport ? ((NTFSResidentTransport)Data).ValueLength : ((NTFSNonResidentTransport)Data).DataSize;
                    Items.Add(new FSFileItem(Name, "", Entry.Tag, Size, null));
                }
                else
                {
                    foreach (NTFSNonResidentTransport Piece in Entry.NonResidents)
                    {
                        if (Piece.Type != ATTR_TYPES.AT_DATA)
                            continue;
                        // Named after the base record and the VCN range, e.g. "#70.120-250".
                        string Name = "#" + (Entry.BaseMFTRef & CommonConstants.NTFS_MFT_REF_MASK) + "." + Piece.LowestVCN + "-" + Piece.HighestVCN;
                        Items.Add(new FSFileItem(Name, Piece.Name, Entry.Tag, (Piece.HighestVCN - Piece.LowestVCN + 1) * ClusterSize,
                            new NTFSDataBulkInformation(Piece.LowestVCN, Piece.HighestVCN)));
                    }
                }
            }
            return new FileSystemBlock(DiskSpace, Partition, ClusterSize, new NTFSProvider(), Items);
        }
    }
}
