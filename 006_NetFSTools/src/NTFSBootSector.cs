using System;
using System.Runtime.InteropServices;
using System.Text;

using Common;

namespace NetFSTools
{
	/// <summary>
	/// The NTFS boot sector (the first 512 bytes of the volume). The constructor throws an
	/// NTFSException when the sector is not an NTFS boot sector.
	/// </summary>
	public class NTFSBootSector
	{
		private uint __BytesPerSector;
		private uint __SectorsPerCluster;
		private ulong __MFTlcn;
		private ulong __MFTMirrLcn;
		private uint __MFTRecordSize;
		private uint __IndexRecordSize;

		public NTFSBootSector(Segment BootSector)
		{
			IntPtr p = BootSector.Data;
			byte[] Oem = new byte[8];
			Marshal.Copy((IntPtr)(p.ToInt64() + 3), Oem, 0, 8);
			if (Encoding.ASCII.GetString(Oem) != "NTFS    " || (ushort)Marshal.ReadInt16(p, 0x1FE) != 0xAA55)
				throw new NTFSException("Not an NTFS boot sector");

			__BytesPerSector = (ushort)Marshal.ReadInt16(p, 0x0B);
			__SectorsPerCluster = Marshal.ReadByte(p, 0x0D);

			__MFTlcn = (ulong)Marshal.ReadInt64(p, 0x30);
			__MFTMirrLcn = (ulong)Marshal.ReadInt64(p, 0x38);
			__MFTRecordSize = __RecordSize((sbyte)Marshal.ReadByte(p, 0x40));
			__IndexRecordSize = __RecordSize((sbyte)Marshal.ReadByte(p, 0x44));
		}

		/// <summary>
		/// A positive value counts clusters; a negative v gives 2^-v bytes (0xF6 is 1024).
		/// </summary>
		private uint __RecordSize(sbyte Value)
		{
			if (Value > 0)
				return (uint)Value * ClusterSize;
			return 1u << -Value;
		}

		public uint SectorsPerCluster { get { return __SectorsPerCluster; } }
		public uint ClusterSize { get { return __BytesPerSector * __SectorsPerCluster; } }
		public ulong MFTlcn { get { return __MFTlcn; } }
		public ulong MFTMirrLcn { get { return __MFTMirrLcn; } }
		public uint MFTRecordSize { get { return __MFTRecordSize; } }
		public uint IndexRecordSize { get { return __IndexRecordSize; } }
	}
}
