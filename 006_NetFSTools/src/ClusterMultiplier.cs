/*
 * Presents another cluster space whose clusters are Multiplier times larger. Every cluster index
 * and count is multiplied before reads and writes are forwarded to the target.
 */
using Common;
namespace NetFSTools
{
	/// <summary>
	/// Summary description for ClusterMultiplier.
	/// </summary>
	public class ClusterMultiplier:IClusterSpace
	{
		IClusterSpace __Target;
		uint __Multiplier;
		public ClusterMultiplier(IClusterSpace Target, uint Multiplier)
		{
			__Target=Target;
			__Multiplier=Multiplier;
		}

		#region IClusterSpace Members

		public uint ClusterSize
		{
			get
			{
				return __Target.ClusterSize*__Multiplier;
			}
		}
		public ulong ClusterCount
		{
			get
			{
				// Integer division drops the remainder: a target of 1001 clusters with Multiplier
				// 4 reports 250 clusters, so the last target cluster lies outside this space.
				return __Target.ClusterCount/__Multiplier;
			}
		}

		#endregion

		#region IClusterSpace Members



		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			// Parameters are checked against this space's own size before scaling; for example,
			// cluster 3, count 2, Multiplier 4 becomes target clusters 12 to 19.
			SpaceException.AssertParameters
				(this, StartCluster, ClusterCount, Destination);
			__Target.ReadClusters(StartCluster*__Multiplier,ClusterCount*__Multiplier,Destination);
		}

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			SpaceException.AssertParameters
				(this, StartCluster, ClusterCount, DataToWrite);
			__Target.WriteClusters(StartCluster*__Multiplier,ClusterCount*__Multiplier,DataToWrite);
		}


		#endregion
	}
}
