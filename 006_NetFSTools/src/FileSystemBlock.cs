using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// A file system found on a partition of a disk, with the file items found in it.
    /// </summary>
    public class FileSystemBlock
    {
        private IClusterSpace __DiskSpace;
        private IClusterSpace __PartitionSpace;
        private IClusterSpace __ClusterSpace;
        private PartitionInfo __PartitionInfo;
        private FSProvider __Provider;
        private List<FSFileItem> __Items;

        public FileSystemBlock(IClusterSpace DiskSpace, PartitionInfo PartitionInfo, uint ClusterSize, FSProvider Provider, List<FSFileItem> Items)
        {
            __DiskSpace = DiskSpace;
            __PartitionInfo = PartitionInfo;
            __Provider = Provider;
            __PartitionSpace = new BoundedClusterSpace(DiskSpace, PartitionInfo.StartingSector, PartitionInfo.SectorCount);
            __ClusterSpace = new ClusterMultiplier(PartitionSpace, ClusterSize / DiskSpace.ClusterSize);
            __Items = Items;
        }

        /// <summary>
        /// The whole disk, in sectors.
        /// </summary>
        public IClusterSpace DiskSpace
        {
            get { return __DiskSpace; }
        }

        /// <summary>
        /// The partition, in sectors.
        /// </summary>
        public IClusterSpace PartitionSpace
        {
            get { return __PartitionSpace; }
        }

        /// <summary>
        /// The partition, in file system clusters.
        /// </summary>
        public IClusterSpace ClusterSpace
        {
            get { return __ClusterSpace; }
        }

        public PartitionInfo PartitionInfo
        {
            get { return __PartitionInfo; }
        }

        public FSProvider Provider
        {
            get { return __Provider; }
        }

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
