/*
 * Describes a found partition by its start, length, type and status, and derives a byte size and
 * display strings from them.
 */
using System;

namespace NetFSTools
{
	public enum EPartitionType
	{
		UNKPartition,
		FAT12Partition,
		FAT16Partition,
		FAT32Partition,
		NTFSPartition,
		ExtendedPartition
	}

	public enum EPartitionStatus
	{
		Good,
		Average
	}

	/// <summary>
	/// A partition found on a disk; sectors are absolute disk sectors of 512 bytes.
	/// </summary>
	[Serializable]
	public class PartitionInfo
	{
		private ulong __StartingSector;
		private ulong __SectorCount;
		private EPartitionType __PartitionType;
		private EPartitionStatus __Status;

		public ulong StartingSector
		{
			get { return __StartingSector; }
			set { __StartingSector = value; }
		}

		public ulong SectorCount
		{
			get { return __SectorCount; }
			set { __SectorCount = value; }
		}

		public EPartitionType PartitionType
		{
			get { return __PartitionType; }
			set { __PartitionType = value; }
		}

		public EPartitionStatus Status
		{
			get { return __Status; }
			set { __Status = value; }
		}

		/// <summary>
		/// Size in bytes.
		/// </summary>
		public ulong Size
		{
			// This assumes 512-byte sectors, so 2048 sectors give 1048576 bytes.
			get { return SectorCount * 512; }
		}

		public string FriendlyPartitionSize
		{
			get
			{
				string[] Units = { "bytes", "KB", "MB", "GB", "TB" };
				double Value = Size;
				int Unit = 0;
				// Divides by 1024 until the value is below 1024 or the unit is TB. For example,
				// 3145728 bytes becomes 3072 KB and then 3 MB.
				while (Value >= 1024 && Unit < Units.Length - 1)
				{
					Value /= 1024;
					Unit++;
				}
				// Under 1024 bytes the exact integer is shown. Larger sizes show at most two
				// decimals with a '.' separator from the invariant culture, so 1536 bytes shows as
				// "1.5 KB".
				return Unit == 0 ? Size + " bytes" : Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + Units[Unit];
			}
		}

		public string FriendlyPartitionType
		{
			get
			{
				switch (PartitionType)
				{
					case EPartitionType.FAT12Partition: return "FAT12";
					case EPartitionType.FAT16Partition: return "FAT16";
					case EPartitionType.FAT32Partition: return "FAT32";
					case EPartitionType.NTFSPartition: return "NTFS";
					case EPartitionType.ExtendedPartition: return "Extended";
					// UNKPartition and any unnamed value show as "Unknown".
					default: return "Unknown";
				}
			}
		}
	}
}
