using System;

namespace NetFSTools
{
	/// <summary>
	/// FAT flavours, by cluster count: under 4085 clusters FAT12, under 65525 FAT16, otherwise FAT32.
	/// </summary>
	public enum FATType
	{
		FAT12,
		FAT16,
		FAT32
	}
}
