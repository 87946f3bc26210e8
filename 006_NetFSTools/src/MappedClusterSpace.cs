/*
 * Presents a virtual cluster space whose clusters map onto a target space through an extent list.
 * Reads of consecutive virtual clusters are split at extent boundaries. Each piece is read from
 * the target at the extent's tag plus the offset into the extent, but extents tagged
 * 0xfffffffffffffffe are zero-filled instead. Cluster size comes from the target, and writing is
 * refused.
 */
using System;
using Common;

namespace NetFSTools
{
	public class MappedClusterSpace : IClusterSpace
	{
		private IClusterSpace	__Target;
		private ExtentList		__Mapping;

		public MappedClusterSpace( IClusterSpace ATarget , ExtentList AMapping )
		{
			__Target	= ATarget;
			__Mapping	= AMapping;
		}

		public ExtentList		Mapping	{ get { return __Mapping; } }

		#region IClusterSpace Members
		public uint ClusterSize	{ get { return __Target.ClusterSize; }}
		/// <summary>
		/// Virtual clusters below HighestVCN that no extent covers still count toward this total,
		/// and reading them throws.
		/// </summary>
		public ulong ClusterCount { get { return __Mapping.HighestVCN + 1; }}

		public virtual void ReadClusters( ulong StartCluster , uint ClusterCount , Segment Destination )
		{
			uint	BytesPerCluster = ClusterSize;
			if( Destination.Size < BytesPerCluster * ClusterCount )
				throw new SpaceException( "Invalid destination buffer size" );

			ulong	Cluster = StartCluster;
			uint	DestinationPos	= 0;

			while( ClusterCount > 0 )
			{
				//
				// find mapping index
				//
				int		MappingIndex = __Mapping.MappingIndexFor(Cluster);
				if( MappingIndex < 0 )
					throw new SpaceException( "Access error on mapping space: " + StartCluster );

				//
				// Compute read blocks size
				//
				Extent	Ext	= __Mapping[MappingIndex];

				ulong	ClustersToRead = Ext.Length;
				if( ClustersToRead > ClusterCount )
					ClustersToRead = ClusterCount;

				//
				// sanity check
				//
				ulong	SkipClusters = Cluster - Ext.VCN;
				// Example: an extent has VCN 10, length 8 and tag 100, and 10 clusters are read
				// from cluster 13. The skip is 3, and the read is first clamped to 8, then to
				// 8-3=5. Target clusters 103-107 fill the first 5 clusters, and the loop resumes
				// at virtual cluster 18.
				if( SkipClusters + ClustersToRead > Ext.Length )
					ClustersToRead = Ext.Length - SkipClusters;

				//
				// read cluster
				//
				uint	BytesToRead = (uint) ClustersToRead * BytesPerCluster;

                if (Ext.Tag == 0xfffffffffffffffe)
					Destination.FillZero( DestinationPos , BytesToRead );
				else
				{
					__Target.ReadClusters( Ext.Tag + SkipClusters , (uint) ClustersToRead, new Segment( Destination , DestinationPos ) );
				}

				ClusterCount	-= (uint)ClustersToRead;
				Cluster			+= ClustersToRead;
				DestinationPos		+= BytesToRead;
			}
		}		

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			throw new NotSupportedException( "Writing to a mapped cluster space is not supported" );
		}
		#endregion
	}
}
