/*
 * Reads NTFS-compressed data on top of the mapped cluster space, working in blocks of
 * 2^CompressionUnit clusters. For each block, the extent layout decides whether it is stored
 * compressed. Plain blocks are read straight through the base mapping. Compressed blocks are read
 * from their first cluster, inflated by the native NTFSDecompress routine into a per-instance
 * scratch buffer, and the requested part is copied out. Requests may start and end mid-block.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class NTFSCompressedSpace : MappedClusterSpace
	{
		#region Low level dll access
		[DllImport("LLHelpers.dll",
			ExactSpelling=false,
				CallingConvention=CallingConvention.Cdecl,
				EntryPoint="NTFSDecompress" )]
		internal static extern int NTFSDecompress( IntPtr dest , uint dest_size , IntPtr cb_start , uint cb_size ); 
		#endregion

		private byte			__CompressionUnit;
		private IClusterSpace	__TargetSpace;

		//
		// Internals
		//
		private uint			__CompressionBlockClusters;
		private uint			__CompressionBlockSize;
		private uint			__CompressionBlockMask;
		private Segment			__TmpOutBuffer;

		public NTFSCompressedSpace( IClusterSpace TargetSpace , ExtentList Mapping , byte CompressionUnit) : base( TargetSpace , Mapping )
		{
			__TargetSpace			= TargetSpace;
			__CompressionUnit		= CompressionUnit;

			//
			// internal fixed members for fast access
			//
			__CompressionBlockClusters	= 1u << CompressionUnit;
			__CompressionBlockSize		= __CompressionBlockClusters * TargetSpace.ClusterSize;
			__CompressionBlockMask		= (__CompressionBlockClusters-1);

			//
			// compression copy buffer
			//
			__TmpOutBuffer			= new Segment( __CompressionBlockSize );
		}

		//
		//	returns 	:	
		//
		//		-1 : error, block spanning multiple extents
		//		 0 : not compressed
		//		 1 : compressed
		//
		private int  _is_compressed_block( ulong block_start_cluster , ref ulong compressed_clusters )
		{
			int ExtentIndex = Mapping.MappingIndexFor(block_start_cluster);
			if( ExtentIndex < 0 )
				return -1;

			Extent	DataRun = Mapping[ExtentIndex];
			// A block that starts in an unallocated run is reported as not compressed, so the base
			// class zero-fills it.
			if( DataRun.Tag == 0xfffffffffffffffe )
				return 0;

			if( ExtentIndex+ 1 >= Mapping.Count )
				return 0; // last extent, not compressed

			Extent	SparseRun = Mapping[ExtentIndex+1];
			if( SparseRun.Tag != 0xfffffffffffffffe ) // VCN_NOTALLOCATED
				return 0;
				
			ulong Delta = block_start_cluster - DataRun.VCN;
	
			// number of clusters compressed
			compressed_clusters = DataRun.Length - Delta;
			// A block is compressed only when its data run ends inside the block and is followed
			// by an unallocated run that pads the pair to a block boundary. Example: a block at
			// VCN 32 has a run from 32 of length 5, followed by an unallocated run of length 11.
			// Since 5 < 16 and 5+11=16 is a multiple of 16, the block holds 5 compressed clusters.
			if( compressed_clusters >= __CompressionBlockClusters )
				return 0;
	
			// verify if the compressed and non compressed clusters are alligned on blocks
			if( ((compressed_clusters+SparseRun.Length) & __CompressionBlockMask ) != 0 )
				return 0;
	
			//
			// yeah - it is correct compressed block
			//
			return 1;
		}
		#region Overridable public Access to IClusterSpace

		public override void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination )
		{
			SpaceException.AssertParameters( this , StartCluster , ClusterCount , Destination );

			uint	BytesPerCluster = ClusterSize;
			ulong	Cluster			= StartCluster;

			uint	DestinationPos	= 0;
			while( ClusterCount > 0 )
			{
				//
				// check if block is compressed
				//
				ulong	CompressedClusters	= 0;
				// The check always uses the block containing Cluster, rounded down to the block's
				// first cluster, even when the request starts mid-block.
				int		ExtResult = _is_compressed_block( Cluster & ~__CompressionBlockMask , ref CompressedClusters );
				if( ExtResult < 0 )
					throw new SpaceAccessViolationException( StartCluster , ClusterCount , this.ClusterCount );
	
				if( ExtResult == 0 ) 
				{
					//
					// non compressed block - short path
					//
					ulong	NonCompressedCount = __CompressionBlockClusters - (Cluster & __CompressionBlockMask);
					if( NonCompressedCount > ClusterCount )
						NonCompressedCount = ClusterCount;

					uint	BytesToRead = (uint)NonCompressedCount * BytesPerCluster;
				
					//
					// Read the blocks and xfer to destination
					//
					base.ReadClusters( Cluster , (uint)NonCompressedCount , new Segment( Destination , DestinationPos ) );

					ClusterCount	-= (uint)NonCompressedCount;
					Cluster			+= NonCompressedCount;
					DestinationPos	+= BytesToRead;
				}
				else
				{
					//
					// Compressed block
					//
					uint	CompressedBytes = ((uint)CompressedClusters) * BytesPerCluster;
					Segment	CompressedData = new Segment(CompressedBytes);
                    
					//
					// read the block
					//
					base.ReadClusters( Cluster & ~__CompressionBlockMask , (uint)CompressedClusters , CompressedData );
				
					//
					// decompress the block
					//
					if( NTFSDecompress( __TmpOutBuffer.Data , __CompressionBlockSize , CompressedData.Data , CompressedBytes ) != 0 )
						throw new NTFSException( "NTFS decompression failed" );

					//
					// Transfer the block to destination
					//
					ulong	BlockOffset = Cluster & __CompressionBlockMask;
					ulong	NonCompressedCount = __CompressionBlockClusters - BlockOffset;
					if( NonCompressedCount > ClusterCount )
						NonCompressedCount = ClusterCount;

					uint	BytesToRead = (uint)NonCompressedCount * BytesPerCluster;

					// Copying starts at the request's cluster offset within the decompressed
					// block.
					Destination.FillFrom( __TmpOutBuffer , (uint)BlockOffset * BytesPerCluster , DestinationPos , BytesToRead );

					ClusterCount	-= (uint)NonCompressedCount;
					Cluster			+= NonCompressedCount;
					DestinationPos	+= BytesToRead;
				}				
			}
		}
		#endregion
	}
}
