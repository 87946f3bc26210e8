using System;

namespace NetFSTools
{
	/// <summary>
	/// Magic numbers at the start of NTFS multi-sector records.
	/// </summary>
	public enum NTFS_RECORD_TYPES : uint
	{
		magic_NULL = 0x00000000,
		magic_FILE = 0x454C4946, // "FILE"
		magic_INDX = 0x58444E49, // "INDX"
		magic_HOLE = 0x454C4F48, // "HOLE"
		magic_RSTR = 0x52545352, // "RSTR"
		magic_RCRD = 0x44524352, // "RCRD"
		magic_CHKD = 0x444B4843, // "CHKD"
		magic_BAAD = 0x44414142, // "BAAD"
	}

	/// <summary>
	/// Attribute type codes.
	/// </summary>
	public enum ATTR_TYPES : uint
	{
		AT_UNUSED = 0x0,
		AT_STANDARD_INFORMATION = 0x10,
		AT_ATTRIBUTE_LIST = 0x20,
		AT_FILE_NAME = 0x30,
		AT_OBJECT_ID = 0x40,
		AT_SECURITY_DESCRIPTOR = 0x50,
		AT_VOLUME_NAME = 0x60,
		AT_VOLUME_INFORMATION = 0x70,
		AT_DATA = 0x80,
		AT_INDEX_ROOT = 0x90,
		AT_INDEX_ALLOCATION = 0xA0,
		AT_BITMAP = 0xB0,
		AT_REPARSE_POINT = 0xC0,
		AT_EA_INFORMATION = 0xD0,
		AT_EA = 0xE0,
		AT_PROPERTY_SET = 0xF0,
		AT_LOGGED_UTILITY_STREAM = 0x100,
		AT_FIRST_USER_DEFINED_ATTRIBUTE = 0x1000,
		AT_END = 0xFFFFFFFF,
	}

	/// <summary>
	/// Attribute header flags (u16 at +0x0C).
	/// </summary>
	[Flags]
	public enum ATTR_FLAGS : ushort
	{
		ATTR_IS_COMPRESSED = 0x0001,
		ATTR_COMPRESSION_MASK = 0x00FF,
		ATTR_IS_ENCRYPTED = 0x4000,
		ATTR_IS_SPARSE = 0x8000,
	}

	/// <summary>
	/// Index entry flags.
	/// </summary>
	[Flags]
	public enum INDEX_ENTRY_FLAGS : ushort
	{
		INDEX_ENTRY_NODE = 0x01,
		INDEX_ENTRY_END = 0x02,
	}

	/// <summary>
	/// Index header flags.
	/// </summary>
	public enum INDEX_HEADER_FLAGS : byte
	{
		SMALL_INDEX = 0,
		LARGE_INDEX = 1,
		LEAF_NODE = 0,
		INDEX_NODE = 1,
	}
}
