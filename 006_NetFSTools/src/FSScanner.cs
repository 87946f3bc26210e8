using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
	[ManageableJobPausable]
	[ManageableJobStopable]

	public class FSScanner : ReportableThreadJob
	{
		public delegate void OnScannerExceptionProc(FSScannerContext ScannerContext, FSScanner Scanner, ulong pos, Exception E);

		public event OnScannerExceptionProc OnScannerException;

		internal struct ScannerParameters
		{
			public ILinearSpace Space;
			public FSScannerContext Context;
			public uint Granularity;
			public FSScanner Scanner;
		}

		ThreadedSpaceReader __SpaceReader;

		ILinearSpace __ScannedSpace;

		uint __StructuresFound;

		uint __Granularity;

		FSScannerContext __ScannerContext;

		public FSScanner(FSScannerContext Context, int ReportingPeriod):base(1, ReportingPeriod)
		{
			OnScannerException = new OnScannerExceptionProc(_OnScanException);
			__ScannerContext = Context;
		}

		public uint StructuresFound
		{
			get
			{
				return __StructuresFound;
			}
		}

		protected void _OnScanException(FSScannerContext ScannerContext, FSScanner Scanner, ulong pos, Exception E)
		{
			
		}

		public ulong CurrentScannerPosition
		{
			get
			{
				if (__SpaceReader == null)
					return 0;
				return __SpaceReader.CurrentReaderPosition;
			}
		}

		/// <summary>
		/// Walks the buffer one sector (__Granularity) at a time. Validators are tried in
		/// registration order, and the first Valid result ends the search for that sector. If no
		/// validator returns Valid, the LooksLike result with the highest complexity is recorded.
		/// </summary>
		private void __ProcessBlock(Segment Buffer, ulong pos)
		{
			uint i = 0;
			uint l = (uint)Buffer.Size;

			FSStructure PossiblyBadStructure;

			while (i < l)
			{
				// The stop flag is checked for every sector, so a stop request takes effect in the
				// middle of a block.
				if (IsStopping)
					return;

				EnterPausableSection();

				// The finally block leaves the pausable section even when a validator throws.
				try
				{
					Segment Data = new Segment(Buffer, i, __Granularity);

					EStructureComplexity MaximalComplexity = EStructureComplexity.Simple;
					bool MaximalComplexityFound = false;

					PossiblyBadStructure = new FSStructure();

					for (int j = 0; j < __ScannerContext.Validators.Count; j++)
					{
						FSStructureValidator Validator = __ScannerContext.Validators[j];

						EStructureComplexity CurrentComplexity = Validator.Complexity;

						uint Tag = 0;

						EStructureValidationStatus Status = Validator.Validate(Data, __ScannerContext, ref Tag);

						if (Status == EStructureValidationStatus.Valid)
						{
							// The sector number is the absolute byte offset divided by the sector
							// size. For example, pos 10485760, i 1024 and granularity 512 give
							// sector 20482.
							__AddStructure(new FSStructure((uint)((pos + i) / __Granularity), j, Tag), __Granularity, Buffer, i);
							// This reset stops a LooksLike candidate remembered from an earlier
							// validator from also being added after a Valid match.
							MaximalComplexityFound = false;

							break;
						}
						else if (Status == EStructureValidationStatus.LooksLike)
						{
							// Remember possibly best structure

							if (CurrentComplexity >= MaximalComplexity)
							{
								PossiblyBadStructure = new FSStructure((uint)((pos + i) / __Granularity), j, Tag);
								MaximalComplexityFound = true;
								MaximalComplexity = CurrentComplexity;
							}
						}
					}

					if (MaximalComplexityFound)
					{
						__AddStructure(PossiblyBadStructure, __Granularity, Buffer, i);

						if (PossiblyBadStructure.GetValidator(__ScannerContext) is IFileInformationProvider)
						{
							IFileInformationProvider InfoProvider = (IFileInformationProvider)PossiblyBadStructure.GetValidator(__ScannerContext);

							bool bIsDirectory = false;
							bool bIsDeleted = false;
							string Name = null;
							ulong Start = 0;
							uint ClusterSize = 0;
							uint SkipBytes = __Granularity;
							int ValidatorIndex = -1;
								

							if (InfoProvider.GetFileBaseInformation(Buffer, i, __ScannerContext, ref bIsDirectory, ref bIsDeleted, ref Name, ref Start, ref ClusterSize, ref SkipBytes, ref ValidatorIndex))
							{
								// Only entries with a name that are not deleted and have a nonzero
								// cluster size, a nonzero start and a real validator index are
								// recorded. Start is a byte offset and is converted to a sector
								// number.
								if (Name != null && !bIsDeleted && ClusterSize != 0 && Start != 0 && ValidatorIndex >= 0)
								{
									if (!bIsDirectory && __ScannerContext.Validators[ValidatorIndex] is BaseFileSignatureValidator)
										__AddFileInformation(ValidatorIndex, (uint)(Start / __ScannerContext.SectorSize));
									else if (bIsDirectory && __ScannerContext.Validators[ValidatorIndex] is DirectoryValidator)
										__AddDirectoryInformation(ValidatorIndex, (uint)(Start / __ScannerContext.SectorSize));
								}
							}
						}
					}

				}
				finally
				{
					LeavePausableSection();
				}

				i += __Granularity;
			}
		}

		protected override void DoOnPause(ManagableThreadJob Job)
		{
			base.DoOnPause(Job);

			// Pause and resume only act on the reader in the matching state, so the reader is not
			// paused twice or resumed while already running.
			if (__SpaceReader.State == ManageableThreadJobState.Running)
				__SpaceReader.Pause();
		}

		protected override void DoOnResume(ManagableThreadJob Job)
		{
			base.DoOnResume(Job);
			if (__SpaceReader.State == ManageableThreadJobState.Paused)
				__SpaceReader.Resume();
		}

		protected override void JobProc(object _Context)
		{
			ulong Dummy2 = 0;

			SetupActionAndIncrement("Scanning drive");

			Dummy2 = __ScannedSpace.Size;

			// The reader fills buffers on its own thread, and this loop consumes them.
			__SpaceReader.Start();

			while (true)
			{
				if (IsStopping)
				{
					__SpaceReader.Stop();
					break;
				}

				ThreadedSpaceReader.SpaceReaderQueueElement E = __SpaceReader.DequeueReadyBuffer();

				// A null buffer only means none is ready yet. The loop ends only once the reader
				// reports that reading is complete.
				if (E == null)
				{
					if (__SpaceReader.ReadComplete)
						break;

					continue;
				};

				__ProcessBlock(E.Buffer, E.SpacePosition);

				// Each buffer goes back to the reader after processing, because the reader cycles
				// a fixed pool of three.
				__SpaceReader.EnqueueFreeBuffer(E.Buffer);
			}

			SetupPercent(100);
		}

		private void __SpaceReader_OnReaderProgress(ThreadedSpaceReader Reader, ulong BytesComplete)
		{
			// Multiplying before dividing keeps integer precision. For example, 50 MB read of 200
			// MB gives 25.
			ulong ulProgress = BytesComplete * 100;
			ulProgress /= __ScannedSpace.Size;

			SetupPercent((uint)ulProgress);
		}

		private void __SpaceReader_OnReaderException(ThreadedSpaceReader Reader, ulong Pos, uint ReadSize, Exception InnerException)
		{
			// The constructor installs an empty handler, so this call has a target unless that
			// handler is removed.
			OnScannerException(__ScannerContext, this, Pos, InnerException);
		}

		internal void __AddStructure(NetFSTools.FSStructure Struc, ulong Granularity, Segment Buffer, uint Position)
		{
			// File and directory signatures are stored in their own lists and are not counted in
			// StructuresFound.
			if (Struc.GetValidator(__ScannerContext) is BaseFileSignatureValidator)
			{
				__ScannerContext.AddFileSignatureSector(Struc.ValidatorIndex, Struc.Sector);
				return;
			}
			else if (Struc.GetValidator(__ScannerContext) is DirectoryValidator)
			{
				__ScannerContext.AddDirectorySignature(Struc.ValidatorIndex, Struc.Sector, Struc.Tag);
				return;
			}

			__ScannerContext.AddStructure(Struc, Granularity);
			__StructuresFound++;
		}

		internal void __AddDirectoryInformation(int ValidatorIndex, uint StartingSector)
		{
			__ScannerContext.AddDirectoryPlacement(ValidatorIndex, StartingSector);
		}

		internal void __AddFileInformation(int ValidatorIndex, uint StartingSector)
		{
			__ScannerContext.AddFilePlacement(ValidatorIndex, StartingSector);
		}

		public void Start()
		{
			if (__ScannerContext.Validators.Count == 0)
				throw new Exception("There no validators to start scan process");

			// The read step is 5 MiB rounded down to a whole number of sectors, so every buffer
			// starts on a sector boundary. For example, with a 3000-byte sector, 5242880 becomes
			// 5241000. A SectorSize of zero throws DivideByZeroException here.
			uint iStep = 5*1024*1024;

			uint d = iStep % __ScannerContext.SectorSize;

			if (d > 0)
				iStep -= d;			

			__ScannedSpace = __ScannerContext.Space;
			__Granularity = __ScannerContext.SectorSize;

			__SpaceReader = new ThreadedSpaceReader(__ScannedSpace, iStep, 3);

			__SpaceReader.OnReaderProgress += new ThreadedSpaceReader.OnReaderProgressProc(__SpaceReader_OnReaderProgress);
			__SpaceReader.OnReaderException += new ThreadedSpaceReader.OnReaderExceptionProc(__SpaceReader_OnReaderException);

			Start(null);
		}

		public void RegisterStructureValidator(FSStructureValidator Validator)
		{
			__ScannerContext.AddStructureValidator(Validator);
		}
	}
}
