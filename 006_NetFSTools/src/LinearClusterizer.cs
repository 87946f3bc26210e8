/*
 * Presents a linear byte space as fixed-size clusters. Cluster N begins at byte N × ClusterSize,
 * and a cluster read becomes one linear read of ClusterCount × ClusterSize bytes into the
 * destination.
 */
using System;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Brings Linear space (physical destination) to a clustered state.
    /// Treats Linear space as a cluster + data space.
    /// </summary>
    public class LinearClusterizer : IClusterSpace
    {
        private uint __ClusterSize;
        private ILinearSpace __Target;

        public LinearClusterizer(ILinearSpace Target, uint ClusterSize)
        {
            __Target = Target;
            __ClusterSize = ClusterSize;
        }
        #region IClusterSpace Members

        public uint ClusterSize
        {
            get { return __ClusterSize; }
        }

        /// <summary>
        /// Integer division drops a trailing partial cluster, so 10,000 bytes with 4,096-byte
        /// clusters gives 2.
        /// </summary>
        public ulong ClusterCount
        {
            get { return __Target.Size / __ClusterSize; }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
            __Target.ReadData(StartCluster * __ClusterSize, ClusterCount * __ClusterSize, Destination);
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            throw new Exception("Not implemented");
        }

        #endregion
    }
}
