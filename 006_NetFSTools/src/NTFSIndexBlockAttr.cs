/*
 * Enumerates the index blocks of a non-resident index attribute. Its extents are mapped over the
 * volume space, linearized into a byte stream, and cut into consecutive IndexBlockSize pieces that
 * are parsed as NTFSIndexBlock records. EnumEntries flattens the entries of all blocks in order.
 * Both enumerations are lazy, so reading happens as the caller iterates.
 */
using System.Collections.Generic;

using Common;

namespace NetFSTools
{
	public class NTFSIndexBlockAttr
	{
		private NTFSNonResidentTransport		__Transport;

		public NTFSIndexBlockAttr( NTFSNonResidentTransport ATransport )
		{
			__Transport = ATransport;
		}

		public IEnumerable<NTFSIndexBlock>	EnumIndexBlocks( IClusterSpace VolumeSpace , uint IndexBlockSize , uint SectorSize )
		{
			MappedClusterSpace	MappedSpace = new MappedClusterSpace(VolumeSpace,ExtentList);
			ClusterLinearizer	Linearizer	= new ClusterLinearizer(MappedSpace);
			
			for( ulong Pos = 0 ; Pos < Linearizer.Size ; Pos += IndexBlockSize )
			{
				Segment	s = new Segment(IndexBlockSize);
				Linearizer.ReadData(Pos,IndexBlockSize,s);

				// Each block gets a fresh segment, so it is passed without cloning, and the fixups
				// stay private to that block.
				yield return new NTFSIndexBlock(s,SectorSize,false);
			}
		}
		public IEnumerable<NTFSIndexEntry>	EnumEntries( IClusterSpace VolumeSpace , uint IndexBlockSize , uint SectorSize )
		{
			foreach( NTFSIndexBlock IndexBlock in EnumIndexBlocks(VolumeSpace,IndexBlockSize,SectorSize) )
			{
				foreach( NTFSIndexEntry Entry in IndexBlock.EnumEntries() )
					yield return Entry;
			}
		}

		public string						Name { get { return __Transport.Name;	} }
		public ExtentList					ExtentList { get { return __Transport.Extents;}}
		public NTFSNonResidentTransport		Transport { get { return __Transport; } }
	}
}
