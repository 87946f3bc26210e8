using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// On-disk FAT boot sector structures and the FAT type rule.
	/// </summary>
	public static class FATStruc
	{
		public enum EFatType
		{
			ftFAT12,
			ftFAT16,
			ftFAT32
		}

		/// <summary>
		/// BIOS parameter block, at offset 0x0B of the boot sector.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SBPB
		{
			public ushort bytes_per_sector;
			public byte sectors_per_cluster;
			public ushort reserved_sectors;
			public byte fats;
			public ushort root_entries;
			public ushort sectors;
			public byte media;
			public ushort sectors_per_fat;
			public ushort sectors_per_track;
			public ushort heads;
			public uint hidden_sectors;
			public uint large_sectors;
		}

		/// <summary>
		/// FAT12/FAT16 boot sector (both have the same layout), up to the BPB.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT16BootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public byte[] jmp;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] oem;
			public SBPB bpb;
		}

		/// <summary>
		/// FAT32 boot sector, up to the root directory cluster.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct SFAT32BootSector
		{
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
			public byte[] jmp;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
			public byte[] oem;
			public SBPB bpb;
			public uint fat_size32;
			public ushort ext_flags;
			public ushort version;
			public uint root_cluster;
		}

		/// <summary>
		/// Tells the FAT type of a boot sector by the FAT12, FAT16 and FAT32 validators; false when
		/// none of them accepts it.
		/// </summary>
		public static bool DetermineFatType(Segment BootSector, ref EFatType FatType)
		{
			uint Tag = 0;
			if (new FAT12BootSectorValidator().Validate(BootSector, null, ref Tag) != EStructureValidationStatus.Invalid)
				FatType = EFatType.ftFAT12;
			else if (new FAT16BootSectorValidator().Validate(BootSector, null, ref Tag) != EStructureValidationStatus.Invalid)
				FatType = EFatType.ftFAT16;
			else if (new FAT32BootSectorValidator().Validate(BootSector, null, ref Tag) != EStructureValidationStatus.Invalid)
				FatType = EFatType.ftFAT32;
			else
				return false;
			return true;
		}
	}
}
