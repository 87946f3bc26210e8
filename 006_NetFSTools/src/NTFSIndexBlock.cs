/*
 * Wraps an NTFS INDX record held in a Segment. The constructor validates the header against the
 * buffer and the sector size, then applies update-sequence fixups in place. After that,
 * EnumEntries walks the index entries, and the properties read header fields straight from the
 * buffer on each access. If the segment is not cloned, the fixups modify the caller's buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Common;

namespace NetFSTools
{
	public class NTFSIndexBlock
	{
		private Segment		__Segment;

		public NTFSIndexBlock( Segment Seg , uint SectorSize , bool CloneSegment )
		{
			if( CloneSegment )
				__Segment = (Segment)Seg.Clone();
			else
				__Segment = Seg;

			if( (SectorSize & (SectorSize - 1)) != 0 )
				throw new NTFSException( "Invalid sector size for index block: " + SectorSize.ToString());

			if( __Segment.Size < SectorSize || __Segment.Size < 40 )
				throw new NTFSException( "Invalid index block segment size: " + __Segment.Size.ToString() );

			if( (__Segment.Size % SectorSize) != 0 )
				throw new NTFSException( "Index block buffer size misalignment: " + __Segment.Size.ToString() );

			if( Magic != NTFS_RECORD_TYPES.magic_INDX )
				throw new NTFSException( "Invalid indexblock magic number" );

			if( (int)UsaOfs + UsaCount * 2 > (int)__Segment.Size )
				throw new NTFSException( "Index block usa not in buffer" );

			if( ( EntriesOffset & 7) != 0 )
				throw new NTFSException( "Index block entries misalignment" );

			// EntriesOffset is relative to the index header at 0x18, so the first entry lies at
			// EntriesOffset + 0x18.
			if( (ulong)EntriesOffset + 0x18 > __Segment.Size )
				throw new NTFSException( "Index block entries not in buffer" );

			//
			// USN processing
			//
			uint	UsnOffset = SectorSize;

			uint USNIndex		= 1;
			uint UsnCount		= UsaCount;
			uint DataSize		= (uint)__Segment.Size;
			uint UsaOffset		= UsaOfs;

			// The first array element is the update sequence number. Each sector's last two bytes
			// must equal it and are then restored from the later array elements. Example: a
			// 4096-byte buffer with 512-byte sectors and UsaCount 9 has offsets 510, 1022 through
			// 4094 checked and patched from elements 1 to 8.
			short UsaValue		= Marshal.ReadInt16( __Segment.Data , (int)UsaOffset );
			// Stops at the buffer end or when the array runs out, whichever comes first.
			while( UsnOffset <= DataSize && USNIndex < UsnCount )
			{
				short USN = Marshal.ReadInt16( __Segment.Data , (int) UsnOffset - 2 );
				if( USN != UsaValue )
					throw new NTFSException( "Index block: USN validation failed" );

				short RealValue = Marshal.ReadInt16( __Segment.Data , (int)UsaOffset + (int)USNIndex * 2 );
				Marshal.WriteInt16( __Segment.Data , (int) UsnOffset - 2 , RealValue );

				UsnOffset += SectorSize;
				USNIndex ++;
			}
		}

		//
		// Public access
		//
		public IEnumerable<NTFSIndexEntry>	EnumEntries()
		{
			for( uint Pos = EntriesOffset + 0x18 ; (ulong)Pos + 0x10 < __Segment.Size ; )
			{
				INDEX_ENTRY_FLAGS	Flags = (INDEX_ENTRY_FLAGS)Marshal.ReadInt16( __Segment.Data , (int)Pos + 12 );
				// The end entry closes the list and is not yielded.
				if( ( Flags & INDEX_ENTRY_FLAGS.INDEX_ENTRY_END ) == INDEX_ENTRY_FLAGS.INDEX_ENTRY_END )
					break;

				NTFSIndexEntry	Entry = new NTFSIndexEntry( __Segment , Pos );
				yield return Entry;

				// A zero length stops the walk, since otherwise the same position would be yielded
				// again. An entry that reaches the buffer end also stops it.
				if( Entry.Length == 0 || (ulong)Pos + Entry.Length >= __Segment.Size )
					break;
				Pos += Entry.Length;
			}
		}

		public NTFS_RECORD_TYPES		Magic 
		{ 
			get { return (NTFS_RECORD_TYPES) Marshal.ReadInt64( __Segment.Data , 0x00 ) ; } 
		}
		public ushort					UsaOfs 
		{ 
			get { return (ushort) Marshal.ReadInt16( __Segment.Data , 0x04 ) ; } 
		}
		public ushort					UsaCount 
		{ 
			get { return (ushort) Marshal.ReadInt16( __Segment.Data , 0x06 ) ; } 
		}
		public ulong					Lsn 
		{ 
			get { return (ulong) Marshal.ReadInt64( __Segment.Data , 0x08 ) ; } 
		}
		public ulong					IndexBlockVCN 
		{ 
			get { return (ulong) Marshal.ReadInt64( __Segment.Data , 0x10 ) ; } 
		}
		public uint						EntriesOffset 
		{ 
			get { return (uint) Marshal.ReadInt32( __Segment.Data , 0x18 ) ; } 
		}
		public uint						IndexLength 
		{ 
			get { return (uint) Marshal.ReadInt32( __Segment.Data , 0x1c ) ; } 
		}
		public uint						AllocatedSize 
		{ 
			get { return (uint) Marshal.ReadInt32( __Segment.Data , 0x20 ) ; } 
		}
		public INDEX_HEADER_FLAGS		Flags 
		{ 
			get { return (INDEX_HEADER_FLAGS)Marshal.ReadByte( __Segment.Data , 0x24 ) ; } 
		}
	}
}
