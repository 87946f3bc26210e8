/*
 * Checks an NTFS volume held in an IClusterSpace as a background job with progress reporting, and
 * reports what it finds as typed messages. The abstract base keeps the space and sends each
 * message through SyncronizedCall to the OnEmit event. The NTFS job runs two actions. First it
 * parses the volume. Then it opens a fixed list of metadata records, reads their data, checks
 * their names and required data streams, and finally warns when the $BadClus default stream holds
 * any bytes. Stop requests are checked after each metadata record and inside the read loops.
 */
using System;
using Common;
namespace NetFSTools
{
	/// <summary>
	/// Summary description for BaseSpaceCheckerJob.
	/// </summary>

	public abstract class BaseSpaceCheckerJob:ReportableThreadJob
	{
		public enum ESpaceCheckerMessageType{fscmtNotify,fscmtError,fscmtWarning};
		public delegate void EmitSpaceCheckerMessageProc(ESpaceCheckerMessageType MessageType, string Message);

		public event EmitSpaceCheckerMessageProc OnEmit;
		IClusterSpace __Space;

		protected IClusterSpace Space
		{
			get{return __Space;}
		}
		protected void DoEmitCheckerMessage(ESpaceCheckerMessageType MessageType,string Message)
		{
		}
		public BaseSpaceCheckerJob(
			IClusterSpace ASpace,
			uint TotalActions, 
			int ReportPeriod):
			base(TotalActions, ReportPeriod)
		{
			// An empty handler is attached here so OnEmit is not null when Emit hands it to
			// SyncronizedCall, even before anyone subscribes.
			OnEmit=new EmitSpaceCheckerMessageProc(DoEmitCheckerMessage);
			__Space=ASpace;
		}

		protected void Emit(ESpaceCheckerMessageType MessageType,string Message)
		{
			SyncronizedCall
				(OnEmit,new object[]{MessageType,Message});
		}
		public void Start()
		{
			// Passes a null context, so JobProc always receives null.
			base.Start(null);
		}

	}



	[ManageableJobStopable]
	[ManageableJobPausable]
	public class NTFSCheckerJob: BaseSpaceCheckerJob
	{
		public NTFSCheckerJob(
			IClusterSpace Space,
			int ReportPeriod
			):
			
			base(Space, 2,ReportPeriod)
		{
		}
		/// <summary>
		/// Reads the whole space from front to back in 64 KiB chunks and throws the data away, so
		/// it only proves that every byte can be read; for example, a 150 KiB space is read as 64,
		/// 64 and 22 KiB. Each read sits inside a pausable section, and a stop request is honoured
		/// between chunks.
		/// </summary>
		private void ReadNull(ILinearSpace Space)
		{
			ulong remain=Space.Size;
			Segment buf=new Segment(64*1024);
			ulong pos=0;

			while(remain>0)
			{
				// Check for pausing here
				EnterPausableSection();
				try
				{
					uint toRead=(uint)buf.Size;
					if(toRead>remain)
					{
						toRead=(uint)remain;
					}
					Space.ReadData(pos,toRead,buf);
					pos+=toRead;
					remain-=toRead;
				}
				finally
				{
					LeavePausableSection();
				}
				if(IsStopping)
				{
					return;
				}
			}
		}
		/// <summary>
		/// Reads at most the first 64 KiB from offset 0; a shorter space is read in full.
		/// </summary>
		private void ReadFirstBlock(ILinearSpace Space)
		{
			ulong remain=Space.Size;
			Segment buf=new Segment(64*1024);

			uint toRead=(uint)buf.Size;
			if(toRead>remain)
			{
				toRead=(uint)remain;
			}
			Space.ReadData(0,toRead,buf);
		}

		/// <summary>
		/// Reads only the first block of each data stream of the file, and stops between streams on
		/// a stop request; read errors propagate to the caller.
		/// </summary>
		private void ReadAllFileStreams(NTFSFile file, NTFS_FS volume)
		{
			foreach (ILinearSpace l in file.EnumDataStreams(volume.Space))
			{
				ReadFirstBlock(l);
				if(IsStopping)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Turns any failure while reading the stream into an error message instead of an
		/// exception; CheckMFT below does the same for $MFT.
		/// </summary>
		private void CheckBitmap(NTFS_FS volume)
		{
			try
			{
				ReadAllFileStreams(volume.Bitmap,volume);
			}
			catch(Exception ex)
			{
				Emit(ESpaceCheckerMessageType.fscmtError,"Error on reading $Bitmap. Details: "+ex.Message);
			}
		}
		private void CheckMFT(NTFS_FS volume)
		{
			try
			{
				ReadAllFileStreams(volume.MFT,volume);
			}
			catch(Exception ex)
			{
				Emit(ESpaceCheckerMessageType.fscmtError,"Error reading $MFT. Details: "+ex.Message);
			}
		}
		/// <summary>
		/// Enumerates every entry and discards it, so success only means the index could be walked.
		/// The pausable section is left before the break so that enter and leave calls stay paired.
		/// A failure is reported with the caller's message type and text.
		/// </summary>
		private void CheckDirContents(NTFS_FS volume, NTFSDirectory dir,
			ESpaceCheckerMessageType msg_fail_type, string Message)
		{
			try
			{
				foreach(NTFSFileNameAttr d in dir.EnumDirContents(volume.Space))
				{
					EnterPausableSection();
					if(IsStopping)
					{
						LeavePausableSection();
						break;
					}
					LeavePausableSection();
				} 
			}
			catch(Exception ex)
			{
				Emit(msg_fail_type,Message+" Details: "+ex.Message);
			}
		}
		private void CheckRoot(NTFS_FS volume)
		{
			CheckDirContents(
				volume,
				volume.Root,
				ESpaceCheckerMessageType.fscmtError,
				"Error reading root directory.");
		}

		private void CheckFileRead(NTFS_FS volume, NTFSFile File,
			ESpaceCheckerMessageType msg_fail_type, string Message)
		{
			try
			{
				ReadAllFileStreams(File,volume);
			}
			catch(Exception ex)
			{
				Emit(msg_fail_type,Message+" Details: "+ex.Message);
			}
		}
		/// <summary>
		/// Returns null on any failure, including an unreadable MFT entry, so CheckFile can report
		/// it as a message rather than an exception.
		/// </summary>
		private NTFSDirectory __OpenDirectory(NTFS_FS volume, ulong mft_ref)
		{
			try
			{
				NTFSDirectory dir=new NTFSDirectory(
					volume.BootSector.IndexRecordSize,
					volume.SectorSize);
				dir.Initialize(volume.MFT.ReadMFTEntry(mft_ref),
					volume.Space,
					volume.MFT);
				return dir;
			}
			catch
			{
				return null;
			}
		}
		private NTFSFile __OpenFile(NTFS_FS volume, ulong mft_ref)
		{
			try
			{
				NTFSFile f=new NTFSFile();
				NTFSFileEntry entry=volume.MFT.ReadMFTEntry(mft_ref);
				f.Initialize(entry,volume.Space,volume.MFT);
				return f;
			}
			catch
			{
				return null;
			}

		}
		private void CheckFileName(NTFSFile file, string FileName)
		{
			// Try to find the filename attribute
			if(!file.HasFileName(FileName))
			{
				Emit(ESpaceCheckerMessageType.fscmtError,"File "+FileName+" has incorrect name.");
			}
		}
		/// <summary>
		/// Returns the mft entry of the system file
		/// </summary>
		private NTFSFile CheckFile(NTFS_FS volume, ulong mft_ref, string FileName,bool is_file, string[] DataStreamsMustHave)
		{
			// Opens the record as a file or a directory, depending on is_file, and reads its
			// contents. It then checks the name and each required data stream; an empty
			// DataStreamsMustHave array requires none. When the record cannot be opened it returns
			// null and skips the later checks.
			NTFSFile result=null;
			// Try to open the file
			if(is_file)
			{
				result=__OpenFile(volume, mft_ref);
				if(result==null)
				{
					Emit(ESpaceCheckerMessageType.fscmtError,
						"Cannot open file "+FileName+"."
						);
				}
				else
				{
					// Now check the file reading
					if( FileName!="$BadClus")
					{
						// $BadClus is not read here; JobProc measures its default stream instead.
						CheckFileRead(
							volume,
							result,
							ESpaceCheckerMessageType.fscmtError,
							"Cannot read the contents of "+FileName+"."
						);
					}
				}

			}
			else
			{
				// The NTFSDirectory is stored in the NTFSFile variable, so the name and stream
				// checks below apply to directories as well.
				result=__OpenDirectory(volume,mft_ref);
				if(result==null)
				{
					Emit(ESpaceCheckerMessageType.fscmtError,
						"Cannot open directory "+FileName+" (MFTREF # "+mft_ref+")");
				}
				else
				{
					CheckDirContents(
						volume,
						(NTFSDirectory)result,
						ESpaceCheckerMessageType.fscmtError,
						"Cannot read the contents of the directory "+FileName+"."
						);
				}
			}
			if(result==null)
			{
				return null;
				
			}
			// Check the FILENAME attribute
			CheckFileName(result, FileName);
			// Check data stream descriptors
			foreach(string ds in DataStreamsMustHave)
			{
				if(! result.HasDataStreamDescriptor(ds))
				{
					Emit(ESpaceCheckerMessageType.fscmtError,"File "+FileName+" nas no data stream "+ds);
				}
			}
			return result;
		}

		protected override void JobProc(object Context)
		{
			// The first action only parses the volume; if that fails, the job ends with a single
			// error and the percent set to 100.
			SetupActionAndIncrement("Checking NTFS structures");
			SetupPercent(0);
			NTFS_FS volume;
			try
			{
				volume=new NTFS_FS(Space);
			}
			catch(Exception ex)
			{
				Emit(ESpaceCheckerMessageType.fscmtError,"Error checking NTFS structures. Details: "+ex.Message);
				SetupPercent(100);
				return;
			}
			SetupPercent(100);

			SetupActionAndIncrement("Checking meta files...");
			try
			{
				// Each metadata record moves the percent up by 10, and a stop request returns
				// right after any record.
				SetupPercent(0);
				// The numbers given are MFT record numbers of NTFS system files.
				CheckFile(volume,0,"$MFT",true,new string[]{""});
				if(IsStopping)
					return;
				SetupPercent(10);
				CheckFile(volume,NTFSConsts.NTFS_ENTRY_ROOT_DIRECTORY,".",false,new string[0]);
				if(IsStopping)
					return;
				SetupPercent(20);
				CheckFile(volume,6,"$Bitmap",true,new string[]{""});
				if(IsStopping)
					return;
				SetupPercent(30);
				CheckFile(volume,2,"$LogFile",true,new string[]{""});
				if(IsStopping)
					return;
				SetupPercent(40);
				CheckFile(volume,3,"$Volume",true,new string[]{""});
				if(IsStopping)
					return;
				SetupPercent(50);
				CheckFile(volume,4,"$AttrDef",true,new string[]{""});
				if(IsStopping)
					return;
				SetupPercent(60);
				CheckFile(volume,7,"$Boot",true,new string[]{""});
				if(IsStopping)
					return;
				SetupPercent(70);
				NTFSFile badClusDesc=CheckFile(volume,8,"$BadClus",true,new string[]{"","$Bad"});

				if(IsStopping)
					return;
				SetupPercent(80);
				CheckFile(volume,9,"$Secure",true,new string[]{"$SDS"});
				if(IsStopping)
					return;
				SetupPercent(90);
				CheckFile(volume,10,"$UpCase",true,new string[]{""});
				if(IsStopping)
					return;
				// The cast holds because the directory branch of CheckFile returns an
				// NTFSDirectory or null.
				NTFSDirectory extend=(NTFSDirectory)CheckFile(volume,11,"$Extend",false,new string[0]);
				if(IsStopping)
					return;
				// The length is checked only when $BadClus opened and has a default stream; any
				// nonzero byte count gives a warning, not an error.
				if(badClusDesc!=null && badClusDesc.HasDefaultDataStream)
				{
					ILinearSpace badSpace=badClusDesc.DataStreamDescToLinearSpace(
						volume.Space,
						badClusDesc.DefaultDataStreamDescriptor);
					if(badSpace.Size!=0)
					{
						Emit(ESpaceCheckerMessageType.fscmtWarning,"$BadClus is not empty. Bad cluster space: "+badSpace.Size+" bytes.");

					}
				}

			}
			catch(Exception ex)
			{
				// Exceptions not caught inside the individual checks end the metadata pass with
				// one error; the percent is still set to 100 afterwards.
				Emit(ESpaceCheckerMessageType.fscmtError,"Error checking meta files. Details: "+ex.Message);
			}
			SetupPercent(100);
		}
	}
}
