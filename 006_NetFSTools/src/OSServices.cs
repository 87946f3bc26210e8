using System;
using System.Runtime.InteropServices;

namespace System.Digishow.OSServices
{
	/// <summary>
	/// MFT record flags (u16 at +0x16 of the record header).
	/// </summary>
	[Flags]
	public enum MFT_RECORD_FLAGS : ushort
	{
		MFT_RECORD_IN_USE = 0x0001,
		MFT_RECORD_IS_DIRECTORY = 0x0002,
		MFT_RECORD_IS_4 = 0x0004,
		MFT_RECORD_IS_VIEW_INDEX = 0x0008,
	}

	/// <summary>
	/// Collation rules of an index root.
	/// </summary>
	public enum COLLATION_RULES : uint
	{
		COLLATION_BINARY = 0x00,
		COLLATION_FILE_NAME = 0x01,
		COLLATION_UNICODE_STRING = 0x02,
		COLLATION_NTOFS_ULONG = 0x10,
		COLLATION_NTOFS_SID = 0x11,
		COLLATION_NTOFS_SECURITY_HASH = 0x12,
		COLLATION_NTOFS_ULONGS = 0x13,
	}

	/// <summary>
	/// Header of an MFT record (FILE record), NTFS 3.1 layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MFT_RECORD
	{
		public NetFSTools.NTFS_RECORD_TYPES magic;
		public ushort usa_ofs;
		public ushort usa_count;
		public ulong lsn;
		public ushort sequence_number;
		public ushort link_count;
		public ushort attrs_offset;
		public MFT_RECORD_FLAGS flags;
		public uint bytes_in_use;
		public uint bytes_allocated;
		public ulong base_mft_record;
		public ushort next_attr_instance;
		public ushort reserved;
		public uint mft_record_number;
	}
}
