/*
 * Turns each PartitionFS structure of the scan context into a FAT partition entry. It reads the
 * structure's sector, lets FATBootSector.CreateFATBootSector parse it, and on success adds a Good
 * PartitionInfo of NumberOfSectors sectors. End holds where the last added partition stops, so
 * later hits before that point are skipped.
 */
using System;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// Adds a partition to the context for each FAT boot sector the scan found. A boot sector
	/// inside a partition already added (the FAT32 backup copy) is skipped.
	/// </summary>
	public class FATPartitionFinder : PartitionFinder
	{
		public FATPartitionFinder(FSScannerContext Context) : base(Context)
		{
		}

		public override string AlgorithmName
		{
			get { return "FAT boot sectors"; }
		}

		protected override void JobProc(object _Context)
		{
			SetupActionAndIncrement("Reading FAT boot sectors");

			Segment Sector = new Segment(__Context.SectorSize);
			ulong End = 0;
			uint Done = 0;
			int Total = __Context.StructuresByClass.ContainsKey(EStructureClass.PartitionFS) ? __Context.StructuresByClass[EStructureClass.PartitionFS].Count : 0;

			foreach (FSStructure Structure in __Context.EnumStructures(EStructureClass.PartitionFS))
			{
				if (IsStopping)
					return;

				EnterPausableSection();
				try
				{
					// Start is in 512-byte units: sector 10 with a SectorSize of 4096 gives 80.
					ulong Start = (ulong)Structure.Sector * __Context.SectorSize / 512;

					__Context.Space.ReadData((ulong)Structure.Sector * __Context.SectorSize, __Context.SectorSize, Sector);

					FATBootSector BootSector = FATBootSector.CreateFATBootSector(Sector);

					if (BootSector != null && Start >= End)
					{
						BootSector.Initialize();

						PartitionInfo PI = new PartitionInfo();
						PI.StartingSector = Start;
						PI.SectorCount = (ulong)BootSector.NumberOfSectors;
						PI.PartitionType = BootSector.FATType == FATType.FAT12 ? EPartitionType.FAT12Partition :
							BootSector.FATType == FATType.FAT16 ? EPartitionType.FAT16Partition : EPartitionType.FAT32Partition;
						PI.Status = EPartitionStatus.Good;

						__Context.AddPartitionInfo(PI);
						End = Start + PI.SectorCount;
					}
				}
				finally
				{
					// In finally, so the pausable section is left even when a read or parse
					// throws.
					LeavePausableSection();
				}

				// Three of twelve structures done gives 25 percent.
				SetupPercent((uint)(++Done * 100 / Total));
			}
		}
	}
}
