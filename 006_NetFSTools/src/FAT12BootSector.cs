using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	public class FAT12BootSector : FATBootSector
	{
		/// <summary>
		/// Raw FAT12 boot sector structure (laid out as FAT16's)
		/// </summary>
		private FATStruc.SFAT16BootSector __FAT12BootSector;

		/// <summary>
		/// Construct a FAT12 boot sector from raw boot sector data
		/// </summary>
		public FAT12BootSector(Segment bootSector)
			: base(FATType.FAT12)
		{
			if (!FAT12BootSector.IsValid(bootSector))
			{
				throw new Exception("Boot sector is not a valid FAT12 boot sector");
			}
			__FAT12BootSector = (FATStruc.SFAT16BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT16BootSector));
		}

		/// <summary>
		/// Check whether the data is a FAT12 boot sector
		/// </summary>
		public static bool IsValid(Segment bootSector)
		{
			uint Tag = 0;
			return new FAT12BootSectorValidator().Validate(bootSector, null, ref Tag) != EStructureValidationStatus.Invalid;
		}

		/// <summary>
		/// Initialize the general parameters from the boot sector
		/// </summary>
		public override void Initialize()
		{
			if (__FAT12BootSector.bpb.sectors != 0)
			{
				SetGeneralParameters(__FAT12BootSector.bpb.sectors);
			}
			else
			{
				SetGeneralParameters(__FAT12BootSector.bpb.large_sectors);
			}
		}
	}
}
