using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class FAT32BootSector : FATBootSector
	{
		/// <summary>
		/// Raw FAT32 boot sector structure
		/// </summary>
		private FATStruc.SFAT32BootSector __FAT32BootSector;

		/// <summary>
		/// Construct a FAT32 boot sector from raw boot sector data
		/// </summary>
		public FAT32BootSector(Segment bootSector)
			: base(FATType.FAT32)
		{
			if (!FAT32BootSector.IsValid(bootSector))
			{
				throw new Exception("Boot sector is not a valid FAT32 boot sector");
			}
			__FAT32BootSector = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT32BootSector));
		}

		/// <summary>
		/// Check whether the data is a FAT32 boot sector
		/// </summary>
		public static bool IsValid(Segment bootSector)
		{
			uint Tag = 0;
			return new FAT32BootSectorValidator().Validate(bootSector, null, ref Tag) != EStructureValidationStatus.Invalid;
		}

		/// <summary>
		/// Initialize the general parameters from the boot sector
		/// </summary>
		public override void Initialize()
		{
			if (__FAT32BootSector.bpb.sectors != 0)
			{
				SetGeneralParameters(__FAT32BootSector.bpb.sectors);
			}
			else
			{
				SetGeneralParameters(__FAT32BootSector.bpb.large_sectors);
			}
		}
	}
}
