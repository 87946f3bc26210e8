using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// Checks a FAT volume: parses its boot sector, then reads every FAT copy and the root
	/// directory, reporting an error for each part that cannot be read.
	/// </summary>
	[ManageableJobStopable]
	[ManageableJobPausable]
	public class FATCheckerJob : BaseSpaceCheckerJob
	{
		public FATCheckerJob(
			IClusterSpace Space,
			int ReportPeriod
			):
			base(Space, 2, ReportPeriod)
		{
		}

		/// <summary>
		/// Reads Count sectors from Start in 64 KB steps; the data is thrown away. A pause or stop
		/// is honored before each step.
		/// </summary>
		private void ReadSectors(ulong Start, ulong Count)
		{
			uint step=64*1024/Space.ClusterSize;
			Segment buf=new Segment(step*Space.ClusterSize);

			while(Count>0)
			{
				EnterPausableSection();
				LeavePausableSection();
				if(IsStopping)
				{
					return;
				}
				uint toRead=(uint)Math.Min(step,Count);
				Space.ReadClusters(Start,toRead,buf);
				Start+=toRead;
				Count-=toRead;
			}
		}

		/// <summary>
		/// Reads the FAT32 root directory cluster by cluster, following its chain in the first FAT.
		/// </summary>
		private void ReadRootChain(FATStruc.SFAT32BootSector bs, ulong FirstDataSector, ulong Clusters)
		{
			Segment fatSector=new Segment(Space.ClusterSize);
			uint cluster=bs.root_cluster;
			for(ulong n=0;n<Clusters;n++)
			{
				if(cluster<2 || cluster>=Clusters+2)
				{
					throw new Exception("Cluster "+cluster+" is outside the volume");
				}
				ReadSectors(FirstDataSector+(ulong)(cluster-2)*bs.bpb.sectors_per_cluster,bs.bpb.sectors_per_cluster);
				if(IsStopping)
				{
					return;
				}
				ulong offset=(ulong)cluster*4;
				Space.ReadClusters(bs.bpb.reserved_sectors+offset/bs.bpb.bytes_per_sector,1,fatSector);
				cluster=(uint)Marshal.ReadInt32(fatSector.Data,(int)(offset%bs.bpb.bytes_per_sector))&0x0FFFFFFF;
				if(cluster>=0x0FFFFFF8)
				{
					return;
				}
			}
			throw new Exception("The cluster chain does not end");
		}

		protected override void JobProc(object Context)
		{
			SetupActionAndIncrement("Checking FAT boot sector");
			SetupPercent(0);
			Segment boot=new Segment(Space.ClusterSize);
			FATBootSector bootSector;
			try
			{
				Space.ReadClusters(0,1,boot);
				bootSector=FATBootSector.CreateFATBootSector(boot);
			}
			catch(Exception ex)
			{
				Emit(ESpaceCheckerMessageType.fscmtError,"Error reading FAT boot sector. Details: "+ex.Message);
				SetupPercent(100);
				return;
			}
			if(bootSector==null)
			{
				Emit(ESpaceCheckerMessageType.fscmtError,"The boot sector is not a FAT boot sector.");
				SetupPercent(100);
				return;
			}
			bootSector.Initialize();
			SetupPercent(100);

			SetupActionAndIncrement("Checking FAT and root directory...");
			SetupPercent(0);
			// The BPB is the same for every FAT type; the FAT32 fields are read only for FAT32.
			FATStruc.SFAT32BootSector bs=(FATStruc.SFAT32BootSector)Marshal.PtrToStructure(boot.Data,typeof(FATStruc.SFAT32BootSector));
			ulong fatSize=bs.bpb.sectors_per_fat!=0 ? bs.bpb.sectors_per_fat : bs.fat_size32;
			ulong rootStart=bs.bpb.reserved_sectors+bs.bpb.fats*fatSize;
			for(uint i=0;i<bs.bpb.fats;i++)
			{
				try
				{
					ReadSectors(bs.bpb.reserved_sectors+i*fatSize,fatSize);
				}
				catch(Exception ex)
				{
					Emit(ESpaceCheckerMessageType.fscmtError,"Error reading FAT copy "+(i+1)+". Details: "+ex.Message);
				}
				if(IsStopping)
				{
					return;
				}
				SetupPercent(90*(i+1)/bs.bpb.fats);
			}
			try
			{
				if(bootSector.FATType==FATType.FAT32)
				{
					ReadRootChain(bs,rootStart,((ulong)bootSector.NumberOfSectors-rootStart)/bs.bpb.sectors_per_cluster);
				}
				else
				{
					ReadSectors(rootStart,((ulong)bs.bpb.root_entries*32+bs.bpb.bytes_per_sector-1)/bs.bpb.bytes_per_sector);
				}
			}
			catch(Exception ex)
			{
				Emit(ESpaceCheckerMessageType.fscmtError,"Error reading root directory. Details: "+ex.Message);
			}
			SetupPercent(100);
		}
	}
}
