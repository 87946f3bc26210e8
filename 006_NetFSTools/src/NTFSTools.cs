using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Collections;
using Common;


namespace NetFSTools
{
	#region NTFSDirectory
	/// <summary>
	/// NTFS directory as a traversable datum
	/// </summary>
	public class NTFSDirectory : NTFSFile, IFSDirectory
	{
		/// <summary>
		/// Sector size of the FS
		/// </summary>
		private uint __SectorSize;
		/// <summary>
		/// Index block size of the file system
		/// </summary>
		private uint __IndexBlockSize;
		/// <summary>
		/// NTFS directory constructor
		/// </summary>
		/// <param name="IndexBlockSize">Index Block Size of the file system.</param>
		/// <param name="SectorSize">Sector Size of the file system</param>
		public NTFSDirectory(uint IndexBlockSize, uint SectorSize)
		{
			__IndexBlockSize = IndexBlockSize;
			__SectorSize = SectorSize;
		}
		/// <summary>
		/// Enumarate directory contents on a volume space
		/// </summary>
		/// <param name="VolumeSpace">Space where the directory resides</param>
		/// <returns>NTFSFileNameAttr enumerator</returns>
		public IEnumerable<NTFSFileNameAttr> EnumDirContents(IClusterSpace VolumeSpace)
		{
			// Only indexes keyed on file names yield directory entries. Entries in the index root
			// come first, then those in every index allocation block.
			foreach (NTFSIndexRootAttr Root in IndexRoots)
			{
				if (Root.AttrTypes == ATTR_TYPES.AT_FILE_NAME)
				{
					foreach(NTFSIndexEntry entry in Root.EnumEntries())
					{
						// The index key is a file name attribute body, so it is wrapped from
						// offset 0 of the key for KeyLength bytes, with the MFT reference of the
						// indexed file.
						yield return new NTFSFileNameAttr(entry.Key, 0, entry.KeyLength, entry.IndexedFileMFTRef );
					}
					foreach (NTFSIndexBlockAttr BlockAttr in IndexBlocks)
					{
						// Reading index blocks needs the volume, since their data is not resident.
						// The block and sector sizes passed here come from the constructor.
						foreach(NTFSIndexEntry entry in BlockAttr.EnumEntries(VolumeSpace, __IndexBlockSize, __SectorSize))
						{
							yield return new NTFSFileNameAttr(entry.Key, 0, entry.KeyLength, entry.IndexedFileMFTRef );
						}
					}
				}

			}
		}

		/// <summary>
		/// Enum directory contents on a non-virtualized scale
		/// </summary>
		/// <param name="FileSystem">File system that contains the directory</param>
		/// <returns>Enumerator of IFileNameInfo types</returns>
		public IEnumerable<IFileNameInfo> EnumDirContents(IFileSystem FileSystem)
		{
			// The file system only supplies its cluster space; the enumeration itself is the one
			// above.
			foreach(NTFSFileNameAttr A in EnumDirContents(FileSystem.Space))
			{
				yield return A;
			}
		}
	}

	#endregion

	#region LinearSpaceBitmapper
	/// <summary>
	/// Bitmap a DataSpace (Bitmap it)
	/// </summary>
	public class LinearSpaceBitmapper : IBitSpace
	{

		/// <summary>
		/// The space we're bitmapping
		/// </summary>
		private ILinearSpace __TargetSpace;

		/// <summary>
		/// Buffered segment
		/// </summary>
		Segment __BufferedSegment;

		/// <summary>
		/// Low bit that's beginning of the buffer
		/// </summary>
		ulong __LoBufferedBit;

		/// <summary>
		/// The number of bits that we've buffered
		/// </summary>
		ulong __BufferedBits;



		/// <summary>
		/// Construct a LinearSpaceBitmapper
		/// </summary>
		/// <param name="TargetSpace">The target space we'll be bitmapping</param>
		public LinearSpaceBitmapper(ILinearSpace TargetSpace)
		{
			__TargetSpace = TargetSpace;
			__BufferedSegment = new Segment(BufferSize);
		}

		/// <summary>
		/// Invalidate the cache windows
		/// </summary>
		public void InvalidateCache()
		{
			// With zero buffered bits no position lies in the window, so the next access always
			// refills it from the target.
			__LoBufferedBit = 0;
			__BufferedBits = 0;
		}

		#region IBitSpace Members

		/// <summary>
		/// Size of the space in bits
		/// </summary>
		public ulong BitCount
		{
			// The target size is in bytes, so the bit count is eight times that.
			get { return __TargetSpace.Size << 3; }
		}

		/// <summary>
		/// Buffer size in bytes
		/// </summary>
		private const uint BufferSize = 65536;
		/// <summary>
		/// Buffer bulk data based on bit position
		/// </summary>
		/// <param name="BitPos">Bit position to align to 4KB</param>
		private void __BufferizeBulk(ulong BitPos)
		{
			// Round down to a 4 KB byte boundary. BitPos >> 15 is the 4 KB block index (12 bits
			// for the block, 3 for bit-in-byte), and << 12 turns it back into a byte offset. For
			// BitPos 100000 that is block 3, so LoByte is 12288 and the window starts at bit
			// 98304.
			ulong LoByte = (BitPos >> (12 + 3)) << 12 ;
			// buffer the bulk from this byte
			__LoBufferedBit = LoByte << 3;
			uint BytesToRead = BufferSize;

			// Correct the amount to read according to buffer size
			if (LoByte + BytesToRead > __TargetSpace.Size)
			{
				// Near the end of the space, only the bytes left are read. The result is below
				// 65536, so the cast to uint cannot lose bits.
				BytesToRead = (uint) (__TargetSpace.Size - LoByte);
			}
			// Track the window in bits so the range tests in BitState and FindBitFrom compare like
			// with like.
			__BufferedBits = BytesToRead << 3 ;
			__TargetSpace.ReadData(LoByte, BytesToRead, __BufferedSegment);
		}

		/// <summary>
		/// Test bit state at bit position
		/// </summary>
		/// <param name="BitPos">Bit position</param>
		/// <returns>true if bit pos contains one, false if it contains zero</returns>
		public bool BitState(ulong BitPos)
		{
			if (BitPos < this.BitCount)
			{
				// Reads inside the current window are served from the buffer. Any other position
				// reloads a 64 KB window aligned on the 4 KB block holding the bit.
				if (BitPos >= __LoBufferedBit  && BitPos < (__LoBufferedBit + __BufferedBits))
				{
					return __BufferedSegment.BitState(BitPos - __LoBufferedBit);
				}
				else
				{
					// Bulk the buffer
					__BufferizeBulk(BitPos);
					return __BufferedSegment.BitState(BitPos - __LoBufferedBit);
				}
			}
			else
			{
				throw new SpaceAccessViolationException(BitPos, 1, this.BitCount);
			}
		}

		/// <summary>
		/// Scans forward from StartPos for a bit equal to Value, one window at a time. It returns
		/// true with Pos set to the absolute bit position, or false once the end of the space is
		/// reached. A StartPos past the end throws rather than returning false.
		/// </summary>
		public bool FindBitFrom(ulong StartPos, bool Value, ref ulong Pos)
		{
			if (StartPos >= this.BitCount)
			{
				throw new SpaceAccessViolationException(StartPos, 1, this.BitCount);
			}

			while(true)
			{
				//	Wishful thinking
				if (StartPos >= __LoBufferedBit && StartPos < (__LoBufferedBit + __BufferedBits))
				{
					ulong WindowPos = 0;
					// A find past __BufferedBits is stale data of an earlier window. WindowPos is
					// relative to the window, so __LoBufferedBit is added back.
					if (__BufferedSegment.FindBitFrom(StartPos - __LoBufferedBit, Value, ref WindowPos) && WindowPos < __BufferedBits)
					{
						Pos = WindowPos + __LoBufferedBit;
						return true;
					}
					// Continue searching from buffer bulk end
					StartPos = __LoBufferedBit + __BufferedBits;
					// Check for bitcount limit
					if (StartPos >= this.BitCount)
					{
						return false;
					}
					// Bulk the buffer at new bit pos
					__BufferizeBulk(StartPos);
				}
				else
				{
					// Bulk the buffer
					__BufferizeBulk(StartPos);
				}
			}
		}

		#endregion

		#region IBitSpace Members


		/// <summary>
		/// Set bit state at specified bit pos
		/// </summary>
		/// <param name="BitPos">Bit pos to set</param>
		/// <param name="BitState">Bit state to set new bit state to</param>
		public void SetBitState(ulong BitPos, bool BitState)
		{
			throw new Exception("Not implemented");
		}
		#endregion
	}
	#endregion

	#region LinearSubSpace
	/// <summary>
	/// Virtualize a subset of a LinearSpace
	/// </summary>
	public class LinearSubSpace : ILinearSpace
	{
		/// <summary>
		/// The space 'in life'
		/// </summary>
		private ILinearSpace __Space;

		/// <summary>
		/// Offset to begin virtualize at
		/// </summary>
		private ulong __Offset;

		/// <summary>
		/// Size of the space we're virtualizing
		/// </summary>
		private ulong __Size;

		/// <summary>
		/// Constructor for the LinearSubSpace
		/// </summary>
		/// <param name="Space">Space to virtualize</param>
		/// <param name="Offset">Offset to beginning of virtual space</param>
		/// <param name="Size">Size of the virtual space</param>
		public LinearSubSpace(ILinearSpace Space, ulong Offset, ulong Size)
		{
			__Space = Space;
			__Offset = Offset;
			__Size = Size;
			// The sub-range [Offset, Offset+Size) must lie wholly inside the parent space.
			// Checking here keeps ReadData from ever reaching past the parent's end.
			if (__Offset + __Size > Space.Size)
			{
				// Out of bounds condition
				throw new SpaceException(string.Format("Subspace [{0}:{1}) is invalid in space: [{2}:{3})", Offset, Size, 0, __Space.Size));
			}
		}

		#region ILinearSpace Members


		/// <summary>
		/// Read data from the virtual space into designated area
		/// </summary>
		/// <param name="StartPos">Position where to start reading 'data'</param>
		/// <param name="Size">Number of bytes to read</param>
		/// <param name="Destination">Destination segment to read into</param>
		public void ReadData(ulong StartPos, uint Size, Segment Destination)
		{
			SpaceException.AssertParameters(this, StartPos, Size, Destination);
			// Positions are relative to the sub-space, so they are shifted by the offset before
			// going to the parent.
			__Space.ReadData(StartPos + __Offset, Size, Destination);
		}

		/// <summary>
		/// Virtual space size
		/// </summary>
		public ulong Size
		{
			get { return __Size; }
		}

		#endregion
	}
	#endregion

	#region FSStructureValidator
	/// <summary>
	/// Abstraction for file system structure validation
	/// This is the base class for all the validators
	/// </summary>
	public abstract class FSStructureValidator : ISerializable
	{
		/// <summary>
		/// The class of the structure
		/// </summary>
		public abstract EStructureClass Class
		{
			get;
		}

		/// <summary>
		/// The computation complexity of the checks
		/// </summary>
		public abstract EStructureComplexity Complexity
		{
			get;
		}
		/// <summary>
		/// Validate data buffer
		/// </summary>
		/// <param name="Data">The structure to be validated</param>
		/// <param name="Context">The filesystem scanner context</param>
		/// <param name="TagValue">The tagged value giving a tag/value (or key/value) pair for the structure</param>
		/// <returns>The likelyhood of this structure to be a particular file system structure</returns>
		public abstract EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue);

		/// <summary>
		/// Serialization data (nothing is stored)
		/// </summary>
		/// <param name="info">Serialization info</param>
		/// <param name="context">Streaming context</param>
		public void GetObjectData(SerializationInfo info, StreamingContext context) { }
	}
	#endregion

	#region FATBootSectorValidator
	/// <summary>
	/// Validates generic FAT boot sectors
	/// </summary>
	public abstract class FATBootSectorValidator : FSStructureValidator
	{
		/// <summary>
		/// Class is a partition filesystem (readonly)
		/// </summary>
		public override EStructureClass Class { get { return EStructureClass.PartitionFS; } }

		/// <summary>
		/// Complexity is hard (readonly)
		/// </summary>
		public override EStructureComplexity Complexity { get { return EStructureComplexity.Hard; } }

		/// <summary>
		/// Validate FAT structure
		/// </summary>
		/// <param name="Data">Data to validated</param>
		/// <param name="Context">The scanning context</param>
		/// <param name="TagValue">Tagged value structure (not used here)</param>
		/// <returns>LooksLike if the data resembles a FAT boot sector, Invalid otherwise</returns>
		public override EStructureValidationStatus  Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
		{
			// A boot sector must end with the signature word at offset 510. This and the reads
			// below assume Data holds at least one 512-byte sector.
			if ((UInt16)Marshal.ReadInt16(Data.Data, 510) != 0xAA55)
			{
				return EStructureValidationStatus.Invalid;
			}
			byte NumOfFATs = Marshal.ReadByte(Data.Data, 16);
			if (NumOfFATs == 0)
			{
				return EStructureValidationStatus.Invalid;
			}
			// At this point, this is considered a valid fat structure
			// Deeper parsing will give us the potential cluster count that this filesystem holds
			uint BytesPerSector = (UInt16)Marshal.ReadInt16(Data.Data, 11); /* U16: bytes per logical sector */
			byte SectorsPerCluster = Marshal.ReadByte(Data.Data, 13);

			uint BytesPerCluster = BytesPerSector * SectorsPerCluster;
			// Zero sizes would make the divisions below fail. Clusters larger than 64 KB are
			// rejected as not FAT.
			if ((BytesPerCluster > (64 * 1024)) || BytesPerSector == 0 || SectorsPerCluster == 0)
			{
				return EStructureValidationStatus.Invalid;
			}

			uint root_dir_entries = (UInt16)Marshal.ReadInt16(Data.Data, 17); /* U16: root dir entries (FAT12/16) */
			// Each root directory entry is 32 bytes; round up to whole sectors. 512 entries with
			// 512-byte sectors give 16384 bytes, which is 32 sectors.
			uint root_dir_sectors = ((root_dir_entries * 32) + BytesPerSector - 1) / BytesPerSector;
			uint fat_length = (UInt16)Marshal.ReadInt16(Data.Data, 22);
			// A zero 16-bit FAT size at offset 22 means the 32-bit size at offset 36 applies.
			if (fat_length == 0)
			{
				fat_length = (uint)Marshal.ReadInt32(Data.Data, 36);
			}

			uint resvd_sectors = (UInt16)Marshal.ReadInt16(Data.Data, 14);
			// The 16-bit total at offset 19 is used when non-zero; otherwise the 32-bit total at
			// offset 32 applies.
			uint total_sectors = (UInt32)Marshal.ReadInt16(Data.Data, 19);
			if (total_sectors != 0)
			{
				total_sectors = (UInt16)Marshal.ReadInt16(Data.Data, 19);
			}
			else
			{
				total_sectors = (UInt32)Marshal.ReadInt32(Data.Data, 32);
			}

			// Data sectors are what is left after the reserved area, the root directory and all
			// FAT copies. Divided by sectors per cluster, this gives the cluster count that
			// decides the FAT type.
			uint DataSectors = total_sectors - (resvd_sectors + root_dir_sectors + NumOfFATs * fat_length);
			// This is the only real determining factor we need
			FATClusters = DataSectors / SectorsPerCluster ;

			return EStructureValidationStatus.LooksLike;
		}

		/// <summary>
		/// FAT clusters
		/// </summary>
		protected uint FATClusters;

	}


	/// <summary>
	/// Attempts to validate FAT12 boot sector data
	/// </summary>
	[Serializable()]
	public class FAT12BootSectorValidator : FATBootSectorValidator
	{
		/// <summary>
		/// Construct a FAT12 Boot sector validator
		/// </summary>
		public FAT12BootSectorValidator() { }

		/// <summary>
		/// Deserialization constructor
		/// </summary>
		public FAT12BootSectorValidator(SerializationInfo info, StreamingContext context) { }

		/// <summary>
		/// Validate FAT12 boot sector data
		/// </summary>
		public override EStructureValidationStatus  Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
		{
			if (base.Validate(Data, Context, ref TagValue) == EStructureValidationStatus.LooksLike)
			{
				// Verify cluster count == valid cluster count
				if (FATClusters != 0 && FATClusters < 0xff5)
				{
					return EStructureValidationStatus.Valid;
				}
			}
			return EStructureValidationStatus.Invalid;
		}
	}

	/// <summary>
	/// Attempts to validate FAT16 boot sector data
	/// </summary>
	[Serializable()]
	public class FAT16BootSectorValidator : FATBootSectorValidator
	{
		/// <summary>
		/// Construct a FAT16 boot secto validator
		/// </summary>
		public FAT16BootSectorValidator() { }

		/// <summary>
		/// Deserialization constructor
		/// </summary>
		public FAT16BootSectorValidator(SerializationInfo info, StreamingContext context) { }
		/// <summary>
		/// Validate FAT16 boot sector data
		/// </summary>
		public override EStructureValidationStatus  Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
		{
			if (base.Validate(Data, Context, ref TagValue) == EStructureValidationStatus.LooksLike)
			{
				// Verify cluster count == valid cluster count
				if (this.FATClusters >= 0xff5 && this.FATClusters < 0xfff5)
				{
					// Besides the cluster range, the extended boot signature at offset 38 must equal
					// 41. Even when it does, the result stays LooksLike, not Valid.
					if (Marshal.ReadByte(Data.Data, 38) == 41)
					{
						return EStructureValidationStatus.LooksLike;
					}
				}
			}
			return EStructureValidationStatus.Invalid;
		}
	}

	/// <summary>
	/// Attempts to validate FAT32 boot sector data
	/// </summary>
	[Serializable()]
	public class FAT32BootSectorValidator : FATBootSectorValidator
	{
		/// <summary>
		/// Construct a FAT32 boot secto validator
		/// </summary>
		public FAT32BootSectorValidator() { }
		/// <summary>
		/// Deserialization constructor
		/// </summary>
		public FAT32BootSectorValidator(SerializationInfo info, StreamingContext context) { }
		/// <summary>
		/// Validate FAT32 boot sector data
		/// </summary>
		public override EStructureValidationStatus  Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
		{
			if (base.Validate(Data, Context, ref TagValue) == EStructureValidationStatus.LooksLike)
			{
				// FAT32 means 65525 clusters or more, with no upper limit checked.
				if (this.FATClusters >= 0xfff5)
				{
					if (Marshal.ReadByte(Data.Data, 66) == 41)
					{
						return EStructureValidationStatus.LooksLike;
					}
				}
			}
			return EStructureValidationStatus.Invalid;
		}
	}
	#endregion

	#region CachedSpace
	public class CachedSpace : IClusterSpace
	{
		private struct CacheItem
		{
			public ulong AccessCounter;
			public DateTime LastAccessTime;
			public ulong ClusterLineId;
			public Segment LineData;

			public CacheItem(uint LineSize)
			{
				AccessCounter = 0;
				LastAccessTime = DateTime.MinValue;
				ClusterLineId = 0;
				LineData = new Segment(LineSize);
			}
		}

		private IClusterSpace __Target;

		/// <summary>
		/// Number of bits that determine how large a single line is
		/// </summary>
		private int __LineBits;
		private uint __LineMask;

		/// <summary>
		/// Count of clusters per line
		/// </summary>
		private uint __ClustersPerLine;

		/// <summary>
		/// The array of lined byte windows
		/// </summary>
		private CacheItem[] __Lines;
		private uint __LineSize;
		private uint __MaxCacheLines;
		private ulong __CacheHits;
		private ulong __CacheMiss;

		/// <summary>
		/// Caching Cluster Space
		/// </summary>
		/// <param name="Target">Target to cache data for</param>
		/// <param name="LineBits">Number of bits in the cluster number which specify the line size</param>
		/// <param name="MaxCacheLines">Number of line caches</param>
		public CachedSpace(IClusterSpace Target, int LineBits, uint MaxCacheLines)
		{
			__Target = Target;
			__LineBits = LineBits;
			// The mask keeps the low LineBits of a cluster number, which is the cluster's position
			// inside its line.
			__LineMask = (1U << __LineBits) - 1;
			__ClustersPerLine = 1U << __LineBits;
			__MaxCacheLines = MaxCacheLines;
			__CacheHits = 0;
			__CacheMiss = 0;
			// Each line holds 2^LineBits clusters. With 4 KB clusters and LineBits 4 a line is 64
			// KB, so 64 lines take 4 MB, all allocated up front.
			__LineSize = Target.ClusterSize * __ClustersPerLine;
			__Lines = new CacheItem[MaxCacheLines];
			for (int i = 0 ; i < MaxCacheLines ; i++)
			{
				__Lines[i] = new CacheItem(__LineSize);
			}
		}

		/// <summary>
		/// Cache Hits
		/// </summary>
		public ulong CacheHits { get { return __CacheHits; } }

		/// <summary>
		/// Cache Misses
		/// </summary>
		public ulong CacheMiss { get { return __CacheMiss; } }

		/// <summary>
		/// Cluster Size (readonly)
		/// </summary>
		public uint ClusterSize { get { return __Target.ClusterSize; } }

		/// <summary>
		/// Cluster Count (readonly)
		/// </summary>
		public ulong ClusterCount { get { return __Target.ClusterCount; } }

		/// <summary>
		/// Read clusters from target, or from the cache if cache has it
		/// </summary>
		/// <param name="StartCluster">Start cluster</param>
		/// <param name="ClusterCount">Count of clusters to read</param>
		/// <param name="Destination">Destination buffer to read into</param>
		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);

			uint ClusterSize = this.ClusterSize;
			uint BufferByteOffset = 0;

			// Each pass either copies at least one cluster or loads a line, so the loop ends when
			// ClusterCount reaches zero.
			while(ClusterCount > 0)
			{
				// Normalize cluster
				ulong CurrentLine = StartCluster >> __LineBits;

				// Search for existing windows
				int FoundCacheIndex = -1;
				for (int i = 0 ; i < __MaxCacheLines ; i++)
				{
					// AccessCounter 0 marks a line that holds no valid data. This is needed
					// because ClusterLineId starts at 0, and a fresh line would otherwise match
					// line 0.
					if (__Lines[i].ClusterLineId == CurrentLine && __Lines[i].AccessCounter != 0)
					{
						FoundCacheIndex = i;
						break;
					}
				}

				// We found a line in the cache?
				if (FoundCacheIndex >= 0)
				{
					__CacheHits++;
					// We found the right window. Copy data from it.
					// Adjust start cluster to be relative to beginning of window
					uint ClusterStartRel = ((uint)StartCluster) & __LineMask;
					uint ClustersToRead = ClusterCount;
					// Copy no further than the end of the line; the rest goes round the loop
					// again. With 16 clusters per line, a start at 14 and 5 clusters takes 2 here
					// and 3 from the next line.
					if (ClustersToRead + ClusterStartRel > __ClustersPerLine)
					{
						ClustersToRead = __ClustersPerLine - ClusterStartRel;
					}
					uint SourceByteOffset = ClusterStartRel * ClusterSize;
					uint ByteCount = ClustersToRead * ClusterSize;

					Destination.FillFrom(__Lines[FoundCacheIndex].LineData, SourceByteOffset, BufferByteOffset, ByteCount);
					BufferByteOffset += ByteCount;
					StartCluster += ClustersToRead;
					ClusterCount -= ClustersToRead;
					__Lines[FoundCacheIndex].AccessCounter = __Lines[FoundCacheIndex].AccessCounter + 1;
					__Lines[FoundCacheIndex].LastAccessTime = DateTime.Now;
				}
				else
				{
					__CacheMiss++;
					int LRUCacheIndex = 0;
					DateTime LastAccessTime = __Lines[LRUCacheIndex].LastAccessTime;
					// Pick the line with the oldest LastAccessTime. Unused lines keep
					// DateTime.MinValue, so they are filled before any line in use is evicted.
					for (int i = 0 ; i < __MaxCacheLines ; i++)
					{
						if (__Lines[i].LastAccessTime < LastAccessTime)
						{
							LRUCacheIndex = i;
							LastAccessTime = __Lines[i].LastAccessTime;
						}
					}
					// We have a LRU window. Read the line from target into it
					try
					{
						// Always read a whole aligned line, or up to the target's end, so a later
						// hit can serve any cluster in it.
						__Target.ReadClusters(CurrentLine << __LineBits, (uint)Math.Min(__ClustersPerLine, __Target.ClusterCount - (CurrentLine << __LineBits)), __Lines[LRUCacheIndex].LineData);
					}
					catch 
					{
						// If the read fails, the line may be partly overwritten. Marking it empty
						// keeps a later lookup from returning that data.
						__Lines[LRUCacheIndex].AccessCounter = 0;
						throw;
					}
					__Lines[LRUCacheIndex].AccessCounter = 1;
					__Lines[LRUCacheIndex].ClusterLineId = CurrentLine;
					// Nothing is copied on a miss. The next loop pass finds this line and counts a
					// hit, and this decrement cancels that hit so each miss is counted only once.
					__CacheHits--; // Fake it to make a correct cache hit count
				}
			}
		}

		/// <summary>
		/// Undefined write clusters. (This version does not support Write)
		/// </summary>
		/// <param name="StartCluster">Start cluster</param>
		/// <param name="ClusterCount">Count of clusters to write</param>
		/// <param name="DataToWrite">Data to write</param>
		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			throw new Exception("Not Implemented");
		}
	}
	#endregion

	#region FATBootSector
	/// <summary>
	/// Generic FAT Boot Sector
	/// </summary>
	public class FATBootSector
	{
		public static FATBootSector CreateFATBootSector(Segment bootSector)
		{
			// This starting value is only a placeholder for the ref argument; DetermineFatType
			// sets the real type.
			FATStruc.EFatType FatType = FATStruc.EFatType.ftFAT12;
			if (!FATStruc.DetermineFatType(bootSector, ref FatType))
			{
				// It's not a Fat Type
				return null;
			}
			switch(FatType)
			{
				case FATStruc.EFatType.ftFAT12:
					return new FAT12BootSector(bootSector);
				case FATStruc.EFatType.ftFAT16:
					return new FAT16BootSector(bootSector);
				case FATStruc.EFatType.ftFAT32:
					return new FAT32BootSector(bootSector);
				default:
					return null;
			}
		}

		/// <summary>
		/// Construct a FAT boot sector of the desired flavor
		/// </summary>
		/// <param name="fatType">FAT type to create</param>
		public FATBootSector(FATType fatType)
		{
			__FATType = fatType;
		}

		/// <summary>
		/// Initialize the FATBootSector
		/// </summary>
		public virtual void Initialize()
		{
		}

		/// <summary>
		/// Set general FAT parameters
		/// </summary>
		/// <param name="numberOfSectors">Number of sectors of the volume</param>
		protected void SetGeneralParameters(long numberOfSectors)
		{
			__NumberOfSectors = numberOfSectors;
		}


		/// <summary>
		/// Underlying FAT type (readonly)
		/// </summary>
		public FATType FATType {  	get { return __FATType; }	}
		/// <summary>
		/// Number of sectors as determined by the boot sector (readonly)
		/// </summary>
		public long NumberOfSectors {  	get { return __NumberOfSectors; }	}

		private long __NumberOfSectors;
		private FATType __FATType;

	}
	#endregion

	#region FAT16BootSector
	public class FAT16BootSector : FATBootSector
	{
		/// <summary>
		/// Raw FAT16 boot sector structure
		/// </summary>
		private FATStruc.SFAT16BootSector __FAT16BootSector;

		#region Constructors
		/// <summary>
		/// Construct a FAT16 boot sector from raw boot sector data
		/// </summary>
		/// <param name="bootSector">Boot sector data</param>
		public FAT16BootSector(Segment bootSector)
			: base(FATType.FAT16)
		{
			if (!FAT16BootSector.IsValid(bootSector))
			{
				throw new Exception("Boot sector is not a valid FAT16 boot sector");
			}
			// The raw structure is copied only after validation, so fields read later come from a
			// sector that passed the FAT16 checks.
			__FAT16BootSector = (FATStruc.SFAT16BootSector) Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT16BootSector));
		}
		#endregion

		#region IsVald
		/// <summary>
		/// Check whether the data is a FAT16 boot sector
		/// </summary>
		/// <param name="bootSector">Boot sector data</param>
		/// <returns>true if the boot sector is not rejected by the FAT16 validator</returns>
		public static bool IsValid(Segment bootSector)
		{
			FAT16BootSectorValidator Validator = new FAT16BootSectorValidator();
			uint Tag = 0;
			// No scanner context is passed. The validator chain shown here never reads Context.
			if (Validator.Validate(bootSector, null, ref Tag) == EStructureValidationStatus.Invalid)
			{
				return false;
			}
			return true;
		}
		#endregion

		#region public methods
		/// <summary>
		/// Initialize the general parameters from the boot sector
		/// </summary>
		public override void Initialize()
		{
			// A zero 16-bit sector count means the 32-bit large_sectors field holds the total.
			if (__FAT16BootSector.bpb.sectors != 0)
			{
				SetGeneralParameters(__FAT16BootSector.bpb.sectors);
			}
			else
			{
				SetGeneralParameters(__FAT16BootSector.bpb.large_sectors);
			}
		}
		#endregion
	}
	#endregion

	#region NTFSException
	/// <summary>
	/// Exception thrown out by something in the NTFS parser
	/// </summary>
	public class NTFSException : Exception
	{
		public NTFSException(string Message)
			: base(Message)
		{
		}
	}
	#endregion

	#region NTFSTransport
	/// <summary>
	/// Transport base for all NTFS attributes
	/// </summary>
	public abstract class NTFSTransport
	{
		#region constructor
		/// <summary>
		/// Constructor for all NTFS attributes
		/// </summary>
		/// <param name="ASegment">Segment where the attribute data lives</param>
		/// <param name="AOffset">Offset in segment where attribute data begins</param>
		public NTFSTransport(Segment ASegment, uint AOffset)
		{
			__Segment = ASegment;
			__Offset = AOffset;

			uint SizeOfSegment = (uint)ASegment.Size;

			// Check to make sure the segment is large enough to hold attribute
			// Lets do some checks on object to ensure its proper valid and intended
			if (!NTFSTransport.is_valid_attr_type(Type))
			{
				throw new NTFSException("Invalid attribute type: " + Type.ToString());
			}
			// The whole attribute record must fit inside the segment. The later accessors read
			// within it without checking again.
			if ((AOffset + Length) > SizeOfSegment)
			{
				throw new NTFSException("Invalid attribute length: " + Length);
			}
			// NameLength counts UTF-16 characters, so the name takes two bytes per character.
			if (AOffset + NameOffset + NameLength * 2 > SizeOfSegment)
			{
				throw new NTFSException("Invalid attribute name offset/length: " + NameOffset + "/" + NameLength);
			}
		}
		#endregion

		#region is_valid_attr_type
		/// <summary>
		/// Check whether the attribute type is a known NTFS attribute type
		/// </summary>
		/// <param name="type">Attribute type</param>
		/// <returns>true if the type is known</returns>
		public static bool is_valid_attr_type(ATTR_TYPES type)
		{
			switch (type)
			{
				case ATTR_TYPES.AT_UNUSED:
				case ATTR_TYPES.AT_STANDARD_INFORMATION:
				case ATTR_TYPES.AT_ATTRIBUTE_LIST:
				case ATTR_TYPES.AT_FILE_NAME:
				case ATTR_TYPES.AT_OBJECT_ID:
				case ATTR_TYPES.AT_SECURITY_DESCRIPTOR:
				case ATTR_TYPES.AT_VOLUME_NAME:
				case ATTR_TYPES.AT_VOLUME_INFORMATION:
				case ATTR_TYPES.AT_DATA:
				case ATTR_TYPES.AT_INDEX_ROOT:
				case ATTR_TYPES.AT_INDEX_ALLOCATION:
				case ATTR_TYPES.AT_BITMAP:
				case ATTR_TYPES.AT_REPARSE_POINT:
				case ATTR_TYPES.AT_EA_INFORMATION:
				case ATTR_TYPES.AT_EA:
				case ATTR_TYPES.AT_PROPERTY_SET:
				case ATTR_TYPES.AT_LOGGED_UTILITY_STREAM:
				case ATTR_TYPES.AT_FIRST_USER_DEFINED_ATTRIBUTE:
				case ATTR_TYPES.AT_END:
					return true;

			}
			return false;
		}
		#endregion

		#region Segment
		public Segment Segment
		{
			get { return __Segment; }
		}
		#endregion

		#region Offset
		public uint Offset
		{
			get { return __Offset; }
		}
		#endregion

		#region Attribute Properties
		#region Type
		public ATTR_TYPES Type
		{
            get
            {
                return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)__Offset);
            }
		}
		#endregion

		#region Flags
		public ATTR_FLAGS Flags
		{
            get
            {
                return (ATTR_FLAGS)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 12);
            }
		}
		#endregion

		#region Length
		public uint Length
		{
            get
            {
                return (uint)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 4);
            }
		}
		#endregion

		#region Resident
		public bool Resident
		{
			get
			{
                // The non-resident flag at offset 8 is zero for a resident attribute.
                return Marshal.ReadByte(__Segment.Data, (int)__Offset + 8) == 0;
			}
		}
		#endregion

		#region NameOffset
		public UInt16 NameOffset
		{
            get
            {
                return (ushort)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 10);
            }
		}
		#endregion

		#region NameLength
		public byte NameLength
		{
			get
			{
                return Marshal.ReadByte(__Segment.Data, (int)__Offset + 9);
			}
		}
		#endregion

		#region Name
		public string Name
		{
			get
			{
                long SegmentDataAddress = __Segment.Data.ToInt64();
				// PtrToStringUni takes a character count, not bytes, which matches NameLength.
				return Marshal.PtrToStringUni((IntPtr)(SegmentDataAddress + __Offset + NameOffset), NameLength);
			}
		}
		#endregion

        public abstract object ContentDescriptor { get; }
		/// <summary>
		/// Segment instance holding the memory structure
		/// </summary>
		private Segment __Segment;

		/// <summary>
		/// Offset in the segment where the object lives
		/// </summary>
		private uint __Offset;
		#endregion
	}
	#endregion

	#region NTFSResidentTransport
	/// <summary>
	/// Represents the Resident Attribute Header
	/// </summary>
	public class NTFSResidentTransport : NTFSTransport
	{
		/// <summary>
		/// Constructor for resident object
		/// </summary>
		/// <param name="ASegment">Segment of memory where this object lives</param>
		/// <param name="AOffset">Offset in the segment where the object value begins</param>
		public NTFSResidentTransport(Segment ASegment, uint AOffset)
			: base(ASegment, AOffset)
		{
			// Only resident headers have the value offset and length fields at 16 and 20, so a
			// non-resident record is rejected here.
			if (!Resident)
			{
				throw new NTFSException("Internal parser error");
			}
		}

        public override object ContentDescriptor
		{
			get { return null; }
		}
		#region ValueLength
		/// <summary>
		/// Length of the value in bytes
		/// </summary>
		public UInt32 ValueLength
		{
			get
			{
				return (UInt32)Marshal.ReadInt32(Segment.Data, (int)Offset + 16);
			}
		}
		#endregion

		#region ValueOffset
		/// <summary>
		/// Offset within the attribute record where the resident value is located
		/// </summary>
		public UInt16 ValueOffset
		{
			get
			{
				return (UInt16)Marshal.ReadInt16(Segment.Data, (int)Offset + 20);
			}
		}
		#endregion

		#region Value
		/// <summary>
		/// Value of the attribute (byte array where length = ValueLength)
		/// </summary>
		public byte[] Value
		{
			get
			{
				UInt32 valueLength = ValueLength;
				UInt16 valueOffset = ValueOffset;
				// The value must lie inside the attribute record. The sum is widened to ulong so
				// that a large ValueLength cannot wrap round and pass the check.
				if ((ulong)valueOffset + valueLength > Length)
				{
					throw new NTFSException("Invalid attribute value offset/length: " + valueOffset + "/" + valueLength);
				}
				Byte[] returnArray = new Byte[valueLength];
				Marshal.Copy((IntPtr)(Segment.Data.ToInt64() + Offset + valueOffset), returnArray, 0, (int)valueLength);
				return returnArray;
			}
		}
		#endregion
	}
	#endregion
}
