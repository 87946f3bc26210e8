/*
 * Mounts an NTFS volume on a sector-level space and serves files and directories by MFT index.
 * Setup parses the boot sector and puts a cache over the disk. It then groups SectorsPerCluster
 * sectors into filesystem clusters and builds the MFT, the root directory and the bitmap on that
 * cluster space. Descriptors are boxed UInt64 MFT indexes. Each lookup reads the MFT entry and
 * wraps it in a new NTFSFile or NTFSDirectory, except that directory lookups of the root return
 * the shared root instance.
 */
using System;
using System.Collections.Generic;

using Common;

namespace NetFSTools
{
	public class NTFS_FS : IFileSystem
	{
		NTFSMFT					__MFT;
		IClusterSpace			__Space;
		NTFSDirectory			__Root;

		NTFSBootSector			__BootSector;

		IClusterSpace			__DiskSpace;

		CachedSpace				__CachedSpace;
		
		NTFSBitmap				__Bitmap;

		public NTFS_FS( IClusterSpace	DiskSpace )
		{
			//
			// Parse boot sector
			//
			Segment	Boot = new Segment( DiskSpace.ClusterSize );
			// The disk space's unit is a sector, as SectorSize shows, so this reads the first
			// sector.
			DiskSpace.ReadClusters( 0 , 1 , Boot );

			//
			// we need the fist 512 bytes to hold boot sector
			//
			if( Boot.Size > 512 )
				Boot = new Segment( Boot , 0 , 512 );

			Init( DiskSpace , Boot );
		}
		/// <summary>
		/// Lets the caller supply the boot sector instead of reading it from the disk.
		/// </summary>
		public NTFS_FS( IClusterSpace DiskSpace , Segment CustomBootSector )
		{
			Init( DiskSpace , CustomBootSector );
		}
		private void Init(IClusterSpace DiskSpace , Segment CustomBootSector )
		{
			__DiskSpace = DiskSpace;

			NTFSBootSector	Boot = new NTFSBootSector(CustomBootSector);
			__BootSector = Boot;

			__CachedSpace = new CachedSpace( DiskSpace , 7 , 128 );
			// A filesystem cluster is SectorsPerCluster consecutive cached sectors. The MFT,
			// directories and files all read through this multiplier rather than the raw disk.
			ClusterMultiplier CMT = new ClusterMultiplier(__CachedSpace,Boot.SectorsPerCluster);

			//
			// create MFT
			//
			__Space			= CMT;
			__MFT			= new NTFSMFT( CMT , Boot.MFTRecordSize , 
			                               Boot.MFTlcn , Boot.MFTMirrLcn, DiskSpace.ClusterSize, false );

			__Root			= new NTFSDirectory( Boot.IndexRecordSize , SectorSize );
			__Root.Initialize( __MFT.ReadMFTEntry( NTFSConsts.NTFS_ENTRY_ROOT_DIRECTORY ) , 
				               __Space , __MFT );

			// Built last, with the MFT, space and root already in place, and given this filesystem
			// object.
			__Bitmap		= new NTFSBitmap(this);
		}

		public NTFSBootSector	BootSector	{ get { return __BootSector; } }
		public ulong			CacheHits	{ get { return __CachedSpace.CacheHits; }}
		public ulong			CacheMiss	{ get { return __CachedSpace.CacheMiss; }}
		/// <summary>
		/// Reports the disk space's unit size, which is what directories receive as their sector
		/// size.
		/// </summary>
		public uint				SectorSize	{ get { return __DiskSpace.ClusterSize; } }
		public NTFSMFT			MFT			{ get { return __MFT; } }
		public NTFSBitmap		Bitmap		{ get { return __Bitmap; } }

		public bool		IsExtentsUsed( ExtentList Map )
		{
			throw new NotSupportedException( "Extent usage check is not supported" );
		}

		public NTFSDirectory	Root { get { return __Root; } }

		public IFSDirectory		RootDirectory	{ get { return __Root; } }

		public void Verify( VerifyLevel Level )
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public IClusterSpace	Space	{ get { return __Space; } }
		public string	FSTypeName { get { return "NTFS"; } }

		public string	FSVersion
		{
			get
			{ 
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public bool		IsFSCaseSensitive { get { return false; } }

		public IFSFile	FileForDescriptor( object Descriptor )
		{
			ulong	Index = __AssertDescriptor(Descriptor);

			NTFSFileEntry FileEntry = __MFT.ReadMFTEntry(Index);
			if( FileEntry.IsDirectoryEntry )
				throw new NTFSException( "Descriptor " + Descriptor + " is not file, but directory" );

			NTFSFile	FSFile = new NTFSFile();
			FSFile.Initialize( FileEntry , __Space , __MFT);

			return FSFile;		
		}

		public IFSDirectory DirectoryForDescriptor( object Descriptor )
		{
			ulong	Index = __AssertDescriptor(Descriptor);

			// The root index returns the shared root instance instead of re-reading its MFT entry.
			if( __MFT.IsRootDirEntry(Index) )
				return __Root;

			NTFSFileEntry FileEntry = __MFT.ReadMFTEntry(Index);
			if( ! FileEntry.IsDirectoryEntry )
				throw new NTFSException( "Descriptor " + Descriptor + " is file, not directory" );

			NTFSDirectory	FSDir = new NTFSDirectory( __BootSector.IndexRecordSize , SectorSize );
			FSDir.Initialize( FileEntry , __Space , __MFT );

			return FSDir;
		}

		/// <summary>
		/// Only a boxed UInt64 is accepted. Any other type throws, including a boxed int of the
		/// same value.
		/// </summary>
		private static ulong __AssertDescriptor( object Descriptor )
		{
			// internal descriptor format
			if( Descriptor is UInt64 )
				return (UInt64)Descriptor;
	
			throw new NTFSException( "Invalid descriptor type: " + Descriptor.GetType().ToString() );
		}

		public IFSFile FSObjectForDescriptor(object Descriptor)
		{
			ulong	Index = __AssertDescriptor(Descriptor);

			//
			// root directory handling
			//
			if( __MFT.IsRootDirEntry(Index) )
				return __Root;

			NTFSFileEntry FileEntry = __MFT.ReadMFTEntry(Index);

			// Dispatches on the entry's directory flag to build either a directory or a file
			// wrapper.
			if( FileEntry.IsDirectoryEntry )
			{
				NTFSDirectory	FSDir = new NTFSDirectory( __BootSector.IndexRecordSize , SectorSize );
				FSDir.Initialize( FileEntry , __Space , __MFT );

				return FSDir;
			}

			NTFSFile	FSFile = new NTFSFile();
			FSFile.Initialize( FileEntry , __Space , __MFT);

			return FSFile;		
		}

		public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory Directory)
		{
			foreach( IFileNameInfo D in Directory.EnumDirContents(this) )
				yield return D;
		}

		public bool IsDirectory(object Descriptor)
		{
			// Reads the MFT entry on every call, and nothing is cached here.
			return __MFT.ReadMFTEntry(__AssertDescriptor(Descriptor)).IsDirectoryEntry;
		}

		public bool IsRootDirDescriptor(object Descriptor)
		{
			ulong	Index = __AssertDescriptor(Descriptor);
			return __MFT.IsRootDirDescriptor( Index );
		}
	}
}
