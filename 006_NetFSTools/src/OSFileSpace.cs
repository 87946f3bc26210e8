/*
 * Opens a disk device or a plain file through native helper calls and exposes it both as a cluster
 * space and as a byte-addressed linear space. The constructor chooses the cluster size and count.
 * With no default cluster size, it asks for the device geometry and, for ATA drives, replaces that
 * with the identify sector. Otherwise it uses the given cluster size and the file's byte length.
 * Byte reads go through a ClusterLinearizer, and cluster reads may pass through an optional
 * CachedSpace. While the cache reads, a flag set under a lock sends any nested ReadClusters call
 * straight to the device.
 */
using System;
using System.IO;
using ATADevices.Information;
using Common;
using System.Runtime.InteropServices;
namespace NetFSTools
{
	/// <summary>
	/// Summary description for OSFileSpace.
	/// </summary>

	public class OSFileSpace: IDisposable, IClusterSpace, ILinearSpace
	{
		IntPtr __Handle;
		uint __ClusterSize;
		ulong __ClusterCount;
		ulong __Size;
		string __FileName;
		ClusterLinearizer __Linear;
		CachedSpace __Cache;
		/// <summary>
		/// True only while a cached read is in progress; during that time ReadClusters bypasses the
		/// cache.
		/// </summary>
		bool __UseDirectRead;
		string __HDDModel;
		string __HDDSerial;
		/// <summary>
		/// Zero makes __Initialize detect the geometry; any other value switches it to file mode
		/// with this cluster size.
		/// </summary>
		uint __DefaultClusterSize;

		#region P/Invoke Functions Prototypes
		// WinAPI File Handle functions
		[DllImport("LLHelpers.dll",EntryPoint="OpenDeviceWRO", CharSet=CharSet.Unicode, SetLastError=true,CallingConvention=CallingConvention.Cdecl)]
		internal static extern IntPtr OpenDeviceWRO(
			String Name
			);
		[DllImport("LLHelpers.dll",EntryPoint="OpenDeviceWRW", CharSet=CharSet.Unicode, SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern IntPtr OpenDeviceWRW(
			String Name
			);
		[DllImport("LLHelpers.dll",EntryPoint="CloseDevice", SetLastError=true,CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool CloseDevice(
			IntPtr H
			);

		[DllImport("LLHelpers.dll",EntryPoint="GetDeviceGeometry",CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool GetDeviceGeometry(
			IntPtr Handle,
			ref uint SectorSize,
			ref ulong  SectorCount
			);

		[DllImport("LLHelpers.dll",EntryPoint="ReadDevice",  SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool ReadDevice(
			IntPtr Handle,
			ulong  start_sector,
			uint	 sector_count,
			uint   sector_size,
			IntPtr DstBuf
			);
		[DllImport("LLHelpers.dll",EntryPoint="WriteDevice",  SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool WriteDevice(
			IntPtr Handle,
			ulong  start_sector,
			uint	 sector_count,
			uint   sector_size,
			IntPtr DataBuf
			);
		[DllImport("LLHelpers.dll",EntryPoint="WinATAReadIdentifySector", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
		internal static extern bool WinATAReadIdentifySector(
			string DeviceName,
			IntPtr Buffer512
			);
		#endregion
		/// <summary>
		/// Reads the 512-byte ATA identify block into an unmanaged buffer and maps it onto
		/// IdSector. On failure it throws with the Win32 error recorded by the native call, which
		/// the SetLastError import setting makes readable.
		/// </summary>
		static internal IdSector ReadIdentifySector(string DeviceName)
		{
			Segment Buf=new Segment(512);
			if(WinATAReadIdentifySector(DeviceName,Buf.Data))
			{
				return (IdSector)Marshal.PtrToStructure(Buf.Data,typeof(IdSector));
			}
			throw 
				new Exception(
				  "Cannot obtain Identify sector for device: "+DeviceName+". Error code: "+Marshal.GetLastWin32Error());

		}

		// ***************************** NON STATIC PART *******************************
		public OSFileSpace(string FileName, NetFSTools.OSFileOpenMode OpenMode)
		{
			__Initialize(FileName, OpenMode,false,0,0);
		}
		public OSFileSpace(string FileName, NetFSTools.OSFileOpenMode OpenMode,uint DefaultClusterSize)
		{
			// This must be set before __Initialize, which reads it to choose between geometry
			// detection and file-size mode.
			__DefaultClusterSize=DefaultClusterSize;
			__Initialize(FileName, OpenMode,false,0,0);
		}

		public OSFileSpace(string FileName, NetFSTools.OSFileOpenMode OpenMode, uint DefaultClusterSize, int CacheBits, uint CacheLines)
		{
			__DefaultClusterSize=DefaultClusterSize;
			__Initialize(FileName,OpenMode,true,CacheBits,CacheLines);
		}
		public OSFileSpace(string FileName, NetFSTools.OSFileOpenMode OpenMode,int CacheBits,uint CacheLines)
		{
			__Initialize(FileName,OpenMode,true,CacheBits,CacheLines);

		}
		/// <summary>
		/// The finalizer closes the handle if Dispose was never called.
		/// </summary>
		~OSFileSpace()
		{
			Dispose();
		}
		private void __Initialize(string FileName, NetFSTools.OSFileOpenMode OpenMode, bool UseCache, int CacheBits,uint CacheLines)
		{
			if(OpenMode==OSFileOpenMode.omReadOnly)
			{
				__Handle=OpenDeviceWRO(FileName);
			}
			else
			{
				__Handle=OpenDeviceWRW(FileName);
			}
			// The code treats a handle value of -1 as a failed open and reports the last Win32
			// error.
			if(__Handle.ToInt32()==-1)
			{
				throw 
					new Exception("Cannot open device: "+FileName+", Code="+Marshal.GetLastWin32Error());
			}
			else
			{ 
				ATADeviceInfo DevInfo;
				this.__FileName=FileName;
				__ClusterCount=0;
				__ClusterSize=0;
				if(__DefaultClusterSize==0)
				{
					// GetDeviceGeometry fills the cluster size and count with the sector size and
					// sector count; these values stay in effect if reading the identify sector
					// fails.
					if(GetDeviceGeometry(__Handle,ref __ClusterSize,ref __ClusterCount))
					{
						// Now we will read the ATA identify sector. It will be better
						// to get the file size. But for slicing it is bad.
						try
						{
							DevInfo=new ATADeviceInfo(OSFileSpace.ReadIdentifySector(FileName));
							this.__ClusterCount=DevInfo.SectorCount;
							this.__ClusterSize=DevInfo.SectorSize;
							__HDDModel=DevInfo.Model;
							__HDDSerial=DevInfo.Serial;
						}
						catch
						{
							// IF getting Identify sector failed, then the device
							// is not an ATA device. For example USB stick or flash card.
							__HDDModel="";
							__HDDSerial="";
						}
					}
					else
					{
						// If GetDeviceGeometry failed, then the file is not a device. Its a normal file
						__HDDSerial="";
						__HDDModel="file";
					}
					// Example: 512-byte sectors times 1,000,000 sectors gives a size of
					// 512,000,000 bytes.
					__Size=__ClusterCount*__ClusterSize;
				}
				else
				{
					// If we are in file mode, then we must detect the size in 
					// classic (difficult) way with WinHelpers.WinGetFileSizeEx().
					__HDDSerial="";
					__HDDModel="file";
					__ClusterSize=__DefaultClusterSize;
					long FileSize;
					WinHelpers.WinGetFileSizeEx(__Handle, out FileSize);
					__Size=(ulong)FileSize;
					// Example: a 10,000-byte file with cluster size 4096 gives 2 whole clusters;
					// the trailing 1,808 bytes count in Size but not in ClusterCount.
					__ClusterCount=__Size/__ClusterSize;
				}
				// Create the object for converting a logical space to linear 
				__Linear=new ClusterLinearizer(this);
				if(UseCache)
				{
					__Cache=new CachedSpace(this,CacheBits,CacheLines);
				}
			}
		}
		public string HDDModel
		{
			get{return __HDDModel;}
		}
		public string HDDSerial
		{
			get{return __HDDSerial;}
		}
		#region IClusterSpace Members

		public uint ClusterSize
		{
			get
			{
				return __ClusterSize;
			}
		}

		public ulong ClusterCount
		{
			get
			{
				return __ClusterCount;
			}
			// Setting the count does not change Size.
			set
			{
				__ClusterCount=value;
			}
		}
		public void ReadClustersDirect(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			// Direct read without caching anything
			// Asserting the parameters. This never must happen.
			SpaceException.AssertParameters((IClusterSpace)this,StartCluster,ClusterCount,Destination);
			// Clusters are device sectors here: the native read takes the start, the count and the
			// cluster size as sector size, and fills Destination.Data. A failure raises
			// SpaceIOException carrying the Win32 error.
			if(!ReadDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, Destination.Data))
			{
				throw new SpaceIOException(StartCluster, ClusterCount, Marshal.GetLastWin32Error());
			}
		}
		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			// Asserting the parameters. This never must happen.
			SpaceException.AssertParameters((IClusterSpace)this,StartCluster,ClusterCount,DataToWrite);
			if(!WriteDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, DataToWrite.Data))
			{
				throw new SpaceIOException(StartCluster, ClusterCount,Marshal.GetLastWin32Error());
			}
		}

		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			if(__Cache!=null)
			{
				// Because the Cached space queries the ReadClustersDirect of this space
				// We must bypass the cache for direct reading. __UseDirectRead 
				// flag allows that. After that the Cache is called.
				if(__UseDirectRead)
				{
					ReadClustersDirect(StartCluster,ClusterCount,Destination);
				}
				else
				{
					// The lock makes cached reads run one at a time, so the shared flag applies to
					// only one read. The finally clears the flag even when the cache throws;
					// otherwise every later read would skip the cache.
					lock(__CacheLock)
					{
						__UseDirectRead = true;
						try
						{
							__Cache.ReadClusters(StartCluster,ClusterCount,Destination);
						}
						finally
						{
							__UseDirectRead = false;
						}
					}
				}
			}
			else
			{
				ReadClustersDirect(StartCluster,ClusterCount,Destination);
			}
		}

		#endregion

		#region ILinearSpace Members

		public void ReadData(ulong StartPos, uint Size, Segment Destination)
		{
			// Delegated to the ClusterLinearizer that was built over this object.
			__Linear.ReadData(StartPos, Size, Destination);
		}
		public ulong Size
		{
			get
			{
				return __Size;
			}
		}
		#endregion

		public string FileName 
		{
			get
			{
				return __FileName;
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			// Zeroing the handle makes a second Dispose skip the close, and SuppressFinalize stops
			// the finalizer from running it again.
			if(__Handle!=IntPtr.Zero)
			{
				WinHelpers.WinCloseHandle(__Handle);
			}
			__Handle=IntPtr.Zero;
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// Guards __UseDirectRead on the cached read path.
		/// </summary>
		object __CacheLock=new object();
	}
}
