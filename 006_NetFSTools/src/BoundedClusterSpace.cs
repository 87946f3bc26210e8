/*
 * Presents a contiguous window of another cluster space as a space of its own, numbered from zero.
 * The constructor fixes the window, and reads and writes shift cluster numbers by its start before
 * passing them to the target.
 */
using System;

using Common;

namespace NetFSTools
{
    public class BoundedClusterSpace : Common.IClusterSpace
    {
        private Common.IClusterSpace __Target;
		private UInt64 __StartCluster;
		private UInt64 __ClusterCount;

		/// <summary>
		/// Rejects empty windows and windows that run past the target: on a 100-cluster target,
		/// start 90 with count 10 is accepted, but count 11 throws.
		/// </summary>
		public BoundedClusterSpace(Common.IClusterSpace Target, UInt64 StartCluster, UInt64 ClusterCount)
		{
			if (StartCluster + ClusterCount > Target.ClusterCount || ClusterCount == 0)
				throw new InvalidOperationException("Invalid cluster bounds");
			__Target = Target;
			__StartCluster = StartCluster;
			__ClusterCount = ClusterCount;
		}

        public uint ClusterSize
        {
            get
            {
                return __Target.ClusterSize;
            }
        }

        public ulong ClusterCount
        {
            get
            {
                return __ClusterCount;
                
            }
        }

        public void ReadClusters(ulong StartCluster, uint ClusterCount, Common.Segment Destination)
        {
			Common.SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
			// Parameters are checked against this window, not the target, before the offset is
			// added; window cluster 3 with start 90 becomes target cluster 93.
			__Target.ReadClusters(StartCluster + __StartCluster, ClusterCount, Destination);
        }

        public void WriteClusters(ulong StartCluster, uint ClusterCount, Common.Segment DataToWrite)
        {
			Common.SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);
			__Target.WriteClusters(StartCluster + __StartCluster, ClusterCount, DataToWrite);
        }
    }
}
