/*
 * Reads a disk image stored as a series of equal-sized files. The first file uses the given name,
 * and the rest add a three-digit .partNNN suffix. SliceSpace wraps one read-only OSFileSpace
 * opened with cluster size 1, so its cluster offsets and counts are byte offsets and counts.
 * OSSlicedFileSpace turns a cluster read into a byte range and walks that range across slice
 * boundaries. It opens each slice file on first use and keeps it in an array until Dispose.
 */
using System;
using Common;
using System.Runtime.InteropServices;
namespace NetFSTools
{
	#region SliceSpace
	/// <summary>
	/// Holds one slice file plus the byte range, FirstLBA to LastLBA, that the slice covers within
	/// the whole image.
	/// </summary>
	class SliceSpace:IDisposable
	{
		OSFileSpace __Space;
		long __SliceFirstSector;
		long __SliceLastSector;
		public SliceSpace(string fileName, uint clusterSize, long firstLBA, long lastLBA)
		{
			__Space=new OSFileSpace(fileName,OSFileOpenMode.omReadOnly,clusterSize);
			__SliceFirstSector=firstLBA;
			__SliceLastSector=lastLBA;
		}
		~SliceSpace()
		{
			Dispose();
		}
		#region IDisposable Members

		public void Dispose()
		{
			// Nulling __Space makes later Dispose calls do nothing; finalization is suppressed
			// only on the first call.
			if(__Space!=null)
			{
				__Space.Dispose();
				__Space=null;
				GC.SuppressFinalize(this);
			}
		}

		#endregion
		public long FirstLBA 
		{
			get
			{
				return __SliceFirstSector;
			}
		}
		public long LastLBA 
		{
			get
			{
				return __SliceLastSector;
			}
		}
		public OSFileSpace Space
		{
			get
			{
				return __Space;
			}
		}

	}
	#endregion
	/// <summary>
	/// This is a slice space where we will store the slices, which files have part numbers
	/// </summary>
	public class OSSlicedFileSpace: IDisposable, IClusterSpace, ILinearSpace
	{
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
		#endregion
	

		#region __Variables
		ulong __ClusterCount;
		ulong __Size;
		string __FileName;
		ClusterLinearizer __Linear;
		uint __DefaultClusterSize;
		long __FileSliceSize;
		SliceSpace[] __Slices;
		#endregion
		public OSSlicedFileSpace(string FileName, long SliceSize, long FullSize, uint ClusterSize)
		{
			__FileSliceSize=SliceSize;
			__Size=(ulong)FullSize;
			__DefaultClusterSize=ClusterSize;
			// Integer division: a partial last cluster counts in Size but not in ClusterCount.
			__ClusterCount=__Size/ClusterSize;
			// One slot more than the number of whole slices: 10 GiB with 4 GiB slices gives 10/4+1
			// = 3 slots, indexes 0 to 2, which covers the partial last slice. No slice file is
			// opened here.
			__Slices=new SliceSpace[FullSize/SliceSize+1];
			__Linear=new ClusterLinearizer(this);
			__FileName=FileName;
		}

		#region IClusterSpace Members

		~OSSlicedFileSpace()
		{
			Dispose();
		}
		public uint ClusterSize
		{
			get
			{
				return __DefaultClusterSize;
			}
		}

		public ulong ClusterCount
		{
			get
			{
				return __ClusterCount;
			}
		}

		public void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite)
		{
			throw new Exception("Not implemented");
		}

		/// <summary>
		/// The slice boundaries are in bytes, like startPos and bytesLeft.
		/// </summary>
		public void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination)
		{
			// Compute the slice id
			// If the operation has the same first cluster id, as
			// The current part, we should check for data in the next part
			int currentSliceId=(int)((long)StartCluster/__FileSliceSize);
			// currentSliceId comes from StartCluster rather than from the byte position; when this
			// range does not contain startPos, the first loop pass only recomputes the slice from
			// startPos.
			long currentSliceStart=currentSliceId*__FileSliceSize;
			long currentSliceEnd=currentSliceId*__FileSliceSize+__FileSliceSize-1;
			int partIterator=currentSliceId;
			// Convert clusters to bytes
			long startPos=((long)StartCluster)*__DefaultClusterSize;
			long bytesLeft=(long)ClusterCount*__DefaultClusterSize;
			bool readFinished=false;
			// Each pass reads the rest and returns, reads up to the slice end and moves on, or
			// moves the slice window to startPos; the loop ends through the return.
			while(!readFinished || bytesLeft>0)
			{
				// Check if new cluster is beyond the current slice
				if(startPos>=currentSliceStart && startPos<=currentSliceEnd)
				{
					// After first iteration we must open the next slice
					long offsetInCurrentSlice=startPos%__FileSliceSize;
					// Check if the remaining data is in this slice
					if(startPos+bytesLeft<=currentSliceEnd+1)
					{
						SliceSpace currentSlice;
						currentSlice=__Slices[partIterator];
						if(currentSlice==null)
						{
							string currentSliceFileName=GetFileName(__FileName,partIterator);
							// The slice file is opened lazily and cached in its slot. SliceSpace
							// opens it with cluster size 1, so the offset and count in the next
							// read are bytes.
							currentSlice=__Slices[partIterator]=new SliceSpace
								(currentSliceFileName,1,currentSliceStart,currentSliceEnd);
						}
					
						currentSlice.Space.ReadClusters
							((ulong)offsetInCurrentSlice,(uint)bytesLeft,Destination);
						readFinished=true;
						return;
					}
					// Else we must put a part of data in the next slice
					else
					{
						long bytesInThisSlice=currentSliceEnd+1-startPos;
						// Create new slice, if needed
						SliceSpace currentSlice;
						currentSlice=__Slices[partIterator];
						if(currentSlice==null)
						{
							string currentSliceFileName=GetFileName(__FileName,partIterator);
							currentSlice=__Slices[partIterator]=new SliceSpace
								(currentSliceFileName,1,
								 currentSliceStart,currentSliceEnd);
						}

						currentSlice.Space.ReadClusters
							((ulong)offsetInCurrentSlice,(uint)bytesInThisSlice,Destination);
						// Destination is rebuilt from the old segment and bytesInThisSlice before
						// the next slice is read into it. startPos then lands on the next slice's
						// first byte, so the next pass moves the window.
						Destination=new Segment(Destination, (uint)bytesInThisSlice);
						bytesLeft-=bytesInThisSlice;
						startPos+=bytesInThisSlice;
					}
				}
				else
				{
					partIterator=(int)(startPos/__FileSliceSize);
					currentSliceEnd=partIterator*__FileSliceSize+__FileSliceSize-1;
					currentSliceStart=partIterator*__FileSliceSize;
				}
			}
		}
		private string GetFileName(string fileName, int currentSliceId)
		{
			// Slice 0 keeps the base name; slice 3 of "disk.img" becomes "disk.img.part003".
			return currentSliceId>0?fileName+string.Format(".part{0:000}",currentSliceId):fileName;
		}
		#endregion

		#region ILinearSpace Members

		public void ReadData(ulong StartPos, uint Size, Segment Destination)
		{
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
			// Closes every slice that was opened; slots that were never opened stay null and are
			// skipped.
			for(int i=0;i<__Slices.Length;i++)
			{
				if(__Slices[i]!=null)
				{
					__Slices[i].Dispose();
					__Slices[i]=null;
				}
			}
		}

		#endregion
	}
}
