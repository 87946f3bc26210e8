using Common;

namespace NetFSTools
{
    /// <summary>
    /// Bring cluster space to linear state.
    /// Reads any unaligned areas with cluster space's native cluster size
    /// (Each read must be fully aligned to cluster units)
    /// </summary>
    public class ClusterLinearizer : ILinearSpace
    {
        private IClusterSpace __Target;
        private Segment __TmpBuffer;

        ///Gets or sets the maximum size of the data container. This is useful when extracting data from a FAT partition, since FAT partitions don't have any indication in themselves about their actual size...
        ulong __SizeLimit = ulong.MaxValue;

        public ClusterLinearizer(IClusterSpace Target)
        {
            __Target = Target;
            // Scratch buffer of exactly one cluster, reused for unaligned heads and tails, so a
            // single instance must not be read from two threads at once.
            __TmpBuffer = new Segment(Target.ClusterSize);
        }

        public ClusterLinearizer(IClusterSpace Target, ulong SizeLimit)
        {
            __Target = Target;
            __SizeLimit = SizeLimit;
            __TmpBuffer = new Segment(Target.ClusterSize);
        }
        #region ILinearSpace Members
        public void ReadData(ulong start_pos, uint byte_count, Segment Destination)
        {
            SpaceException.AssertParameters(this, start_pos, byte_count, Destination);

            // Splits the read into a partial head cluster, whole middle clusters and a partial
            // tail. For example, with 512-byte clusters, start 700 and count 1400, the parts are
            // 324 bytes from cluster 1, cluster 2 read whole, and 564 bytes from cluster 3.
            uint ClusterSize = __Target.ClusterSize;
            ulong StartCluster = start_pos / ClusterSize;
            uint StartOffset = (uint)(start_pos % ClusterSize);
            uint CopiedBytes;
            uint DestinationOffs;

            // If the data fit in one cluster now
            if (byte_count < ClusterSize - StartOffset)
            {
                // Read the cluster
                __Target.ReadClusters(StartCluster, 1, __TmpBuffer);
                Destination.FillFrom(__TmpBuffer, StartOffset, 0, byte_count);
                return;
            }

            // Read leading data
            DestinationOffs = 0;
            if (StartOffset != 0)
            {
                __Target.ReadClusters(StartCluster, 1, __TmpBuffer);
                CopiedBytes = ClusterSize - StartOffset;
                Destination.FillFrom(__TmpBuffer, StartOffset, DestinationOffs, CopiedBytes);
                DestinationOffs += CopiedBytes;
                byte_count -= CopiedBytes;
                StartCluster++;
            }

            // Read mid data
            uint ClusterCount = byte_count / ClusterSize;
            uint RemainingBytes = byte_count % ClusterSize;

            if (ClusterCount != 0)
            {
                // The middle clusters are read directly into Destination at the current offset,
                // with no copy through the scratch buffer.
                __Target.ReadClusters(StartCluster, ClusterCount, new Segment(Destination, DestinationOffs));
                DestinationOffs += ClusterSize * ClusterCount;
            }

            // Read tail data
            if (RemainingBytes != 0)
            {
                __Target.ReadClusters(StartCluster + ClusterCount, 1, __TmpBuffer);
                Destination.FillFrom(__TmpBuffer, 0, DestinationOffs, RemainingBytes);
            }
        }

        public ulong Size
        {
            get 
            {
                // A set limit replaces the cluster-derived size entirely, even if it is larger.
                if (__SizeLimit != ulong.MaxValue)
                    return __SizeLimit;
                else
                    return __Target.ClusterCount * __Target.ClusterSize;
            }
        }

        #endregion
    }
}
