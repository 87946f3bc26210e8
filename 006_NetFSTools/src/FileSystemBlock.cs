using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// A file system found on a partition of a disk, with the file items found in it.
    /// </summary>
    public class FileSystemBlock
    {
        private List<FSFileItem> __Items;

        public FileSystemBlock(IClusterSpace DiskSpace, PartitionInfo PartitionInfo, uint ClusterSize, FSProvider Provider, List<FSFileItem> Items)
        {
            this.DiskSpace = DiskSpace;
            this.PartitionInfo = PartitionInfo;
            this.Provider = Provider;
            PartitionSpace = new BoundedClusterSpace(DiskSpace, PartitionInfo.StartingSector, PartitionInfo.SectorCount);
            ClusterSpace = new ClusterMultiplier(PartitionSpace, ClusterSize / DiskSpace.ClusterSize);
            __Items = Items;
        }

        /// <summary>
        /// The whole disk, in sectors.
        /// </summary>
        public IClusterSpace DiskSpace { get; }

        /// <summary>
        /// The partition, in sectors.
        /// </summary>
        public IClusterSpace PartitionSpace { get; }

        /// <summary>
        /// The partition, in file system clusters.
        /// </summary>
        public IClusterSpace ClusterSpace { get; }

        public PartitionInfo PartitionInfo { get; }

        public FSProvider Provider { get; }

        public IEnumerable<FSFileItem> EnumFileItems()
        {
            return __Items;
        }

        /// <summary>
        /// "/name", or "/name" + delimiter + stream for a named stream.
        /// </summary>
        public string NodePath(FSFileItem Item, char DataStreamDelimitter)
        {
            if (Item.StreamName == "")
                return "/" + Item.Name;
            return "/" + Item.Name + DataStreamDelimitter + Item.StreamName;
        }
    }
}
