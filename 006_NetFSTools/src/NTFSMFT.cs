using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	/// <summary>
	/// The $MFT file. Its record 0 is read at the MFT's first cluster; the default data stream it
	/// describes then holds every MFT record.
	/// </summary>
	public class NTFSMFT : NTFSFile
	{
		private IClusterSpace __VolumeSpace;
		private uint __MFTRecordSize;
		private uint __SectorSize;

		/// <summary>
		/// Constructs the MFT of a volume
		/// </summary>
		/// <param name="VolumeSpace">The volume in file-system clusters</param>
		/// <param name="MFTRecordSize">Size of an MFT record in bytes</param>
		/// <param name="MFTlcn">First cluster of $MFT</param>
		/// <param name="MFTMirrLcn">First cluster of $MFTMirr</param>
		/// <param name="SectorSize">Sector size used for the update sequence fix-ups</param>
		/// <param name="UseMirror">Read record 0 from $MFTMirr instead of $MFT</param>
		public NTFSMFT(IClusterSpace VolumeSpace, uint MFTRecordSize, ulong MFTlcn, ulong MFTMirrLcn, uint SectorSize, bool UseMirror)
		{
			__VolumeSpace = VolumeSpace;
			__MFTRecordSize = MFTRecordSize;
			__SectorSize = SectorSize;

			// Record 0 may be smaller or larger than a cluster: whole clusters are read and the
			// record is cut from their start.
			uint ClusterSize = VolumeSpace.ClusterSize;
			uint Clusters = (MFTRecordSize + ClusterSize - 1) / ClusterSize;
			Segment Buffer = new Segment(Clusters * ClusterSize);
			VolumeSpace.ReadClusters(UseMirror ? MFTMirrLcn : MFTlcn, Clusters, Buffer);
			Segment Record = new Segment(Buffer, 0, MFTRecordSize);

			Initialize(new NTFSFileEntry(Record, SectorSize, false, __FullRef(Record, 0)), VolumeSpace, this);
		}

		/// <summary>
		/// The reference of a record: its sequence number (+0x10) in the high 16 bits, above the
		/// record number.
		/// </summary>
		private static ulong __FullRef(Segment Record, ulong Index)
		{
			ulong Sequence = (ushort)Marshal.ReadInt16(Record.Data, 0x10);
			return (Sequence << 48) | Index;
		}

		/// <summary>
		/// Reads a record into a new segment; the entry carries the full reference of the record.
		/// </summary>
		/// <param name="MFTRef">MFT reference (the sequence bits are ignored)</param>
		public NTFSFileEntry ReadMFTEntry(ulong MFTRef)
		{
			ulong Index = MFTRef & CommonConstants.NTFS_MFT_REF_MASK;
			ILinearSpace Stream = GetDefaultDataStreamSpace(__VolumeSpace);
			Segment Record = new Segment(__MFTRecordSize);
			Stream.ReadData(Index * __MFTRecordSize, __MFTRecordSize, Record);
			return new NTFSFileEntry(Record, __SectorSize, false, __FullRef(Record, Index));
		}

		public bool IsRootDirEntry(ulong MFTRef)
		{
			return (MFTRef & CommonConstants.NTFS_MFT_REF_MASK) == NTFSConsts.NTFS_ENTRY_ROOT_DIRECTORY;
		}

		public bool IsRootDirDescriptor(ulong MFTRef)
		{
			return IsRootDirEntry(MFTRef);
		}
	}

	/// <summary>
	/// The $Bitmap file (record 6) of a volume
	/// </summary>
	public class NTFSBitmap : NTFSFile
	{
		public NTFSBitmap(NTFS_FS Volume)
		{
			Initialize(Volume.MFT.ReadMFTEntry(6), Volume.Space, Volume.MFT);
		}
	}
}
