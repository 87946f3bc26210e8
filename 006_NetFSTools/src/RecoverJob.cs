/*
 * Copies the data of files held in a FileSystemBlock out to files on disk as a background job.
 * Start packs the block and a RecoverConfiguration into an argument array that the base class
 * passes to JobProc. JobProc collects the files the configuration chooses and asks the block's
 * provider for a shared recovery context. It then gets a target name for each file and calls
 * RecoverFile, which streams the file's data in chunks through one reused buffer into a file
 * opened through native helpers. A file that fails is reported through the error event and the
 * loop moves on to the next one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using System.IO;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    /// <summary>
    /// The job honours pausing and stopping itself: RecoverFile enters a pausable section for each
    /// chunk, and both RecoverFile and JobProc check IsStopping between units of work.
    /// </summary>
    [ManageableJobPausable]
    [ManageableJobStopable]
    public class RecoverJob : ReportableThreadJob
    {
        /// <summary>
        /// The constructor seeds these chains with the virtual DoOn methods. A subclass can
        /// therefore react by overriding them without subscribing, and the chains start out
        /// non-null.
        /// </summary>
        private OnRecoverFileErrorProc OnRecoverFileErrorHandlers;
        private OnRecoverFileOkProc OnRecoverFileOkHandlers;

        /// <summary>
        /// The accessors are marked Synchronized, so adding and removing handlers from different
        /// threads are serialized against each other on this instance.
        /// </summary>
        public event OnRecoverFileErrorProc OnRecoverFileError
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                OnRecoverFileErrorHandlers += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                OnRecoverFileErrorHandlers -= value;
            }
        }

        public event OnRecoverFileOkProc OnRecoverFileOk
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                OnRecoverFileOkHandlers += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                OnRecoverFileOkHandlers -= value;
            }
        }

        /// <summary>
        /// A return of -1 is treated as failure by RecoverFile. The error code is then read through
        /// Marshal.GetLastWin32Error, which SetLastError makes available.
        /// </summary>
        [DllImport("LLHelpers.dll", EntryPoint = "__CreateFile", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr __CreateFile(string Name);

        /// <summary>
        /// Writes DataSize bytes from the raw pointer. RecoverFile passes the Segment's Data
        /// pointer and the length of the current chunk.
        /// </summary>
        [DllImport("LLHelpers.dll", EntryPoint = "__WriteFile", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool __WriteFile(IntPtr Handle, IntPtr Data, uint DataSize);

        [DllImport("LLHelpers.dll", EntryPoint = "CloseDevice", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool CloseDevice(IntPtr H);

        /// <summary>
        /// Exceptions are suppressed by default. JobProc clears this flag only while it checks its
        /// arguments and prepares the recovery context, so those setup errors surface.
        /// </summary>
        public RecoverJob(int ReportingPeriod)
            : base(0, ReportingPeriod)
        {
            SuppressJobException = true;
            OnRecoverFileOkHandlers = DoOnRecoverFileOk;
            OnRecoverFileErrorHandlers = DoOnRecoverFileError;
        }

        protected virtual void DoOnRecoverFileOk(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string RecoveredName)
        {
        }

        protected virtual void DoOnRecoverFileError(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string NotRecoveredName, Exception E)
        {
        }

        /// <summary>
        /// JobProc requires exactly this two-element array in this order: the block first, then the
        /// configuration.
        /// </summary>
        public void Start(FileSystemBlock FSBlk, RecoverConfiguration Configuration)
        {
            base.Start(new object[] { FSBlk, Configuration });
        }

        private void MakePath(string FileName)
        {
            // Both '/' and '\\' count as separators. The loop creates every directory before the
            // last segment, and never a directory for the last segment, which is the file name.
            // For "C:\\out\\a\\f.txt" it creates "C:", then "C:\\out", then "C:\\out\\a". The empty
            // first segment of an absolute "/out/f.txt" is skipped.
            String[] ItemNames = FileName.Split(new char[] { '/', '\\' });
            String Path = ItemNames[0];
            if (Path != "" && !Directory.Exists(Path))
            {
                Directory.CreateDirectory(Path);
            }
            for (int i = 1; i < ItemNames.Length; i++)
            {
                if (Path != "" && !Directory.Exists(Path))
                {
                    Directory.CreateDirectory(Path);
                }

                // The rebuilt path always joins segments with a backslash, whichever separator the
                // input used.
                Path = Path + "\\" + ItemNames[i];
            }
        }

        private void RecoverFile(FileSystemBlock FSBlk, FSFileItem Item, string RecoverTargetName, object RecoverContext, RecoverConfiguration Config, Segment RecoverBuffer)
        {
            // The parent directories must exist before the native create call can open the target
            // file.
            MakePath(RecoverTargetName);
            IntPtr FileHandle;

            FileHandle = __CreateFile(RecoverTargetName);
            // A failed create throws before the try block. No fail action runs and nothing is
            // deleted for this file.
            if (FileHandle.ToInt32() == -1)
                throw new IOException("File create error: " + Marshal.GetLastWin32Error());
            try
            {
                // The provider maps the item's data to a linear space; Size is the total number of
                // bytes to copy.
                ILinearSpace Data = FSBlk.Provider.GetFileSpace(Item, FSBlk, RecoverContext);
                ulong TotalDataToRecover = Data.Size;
                ulong DataSizeLeft = TotalDataToRecover;
                ulong RecoverOffset = 0;

                // A zero-size file skips the loop entirely. The result is an empty file, and the
                // success action still runs.
                while (DataSizeLeft > 0)
                {
                    // Stopping is checked only between chunks. A stop fails the file, so the fail
                    // action below deals with the chunks already written.
                    if (IsStopping)
                        throw new IOException("Recovery stopped");
                    // The buffer is locked for each chunk, so the read and the write of one chunk
                    // do not interleave with any other code that locks the same Segment.
                    Monitor.Enter(RecoverBuffer);
                    try
                    {
                        EnterPausableSection();
                        try
                        {
                            uint RecoverLength;
                            
                            // Each chunk is the buffer size, capped at what is left. For 2.5 MiB
                            // of data and a 1 MiB buffer, the chunks are 1, 1 and 0.5 MiB, and
                            // progress reads 40, 80 and 100 percent.
                            RecoverLength = (uint)RecoverBuffer.Size;
                            if (RecoverLength > DataSizeLeft)
                                RecoverLength = (uint)DataSizeLeft;
                            Data.ReadData(RecoverOffset, RecoverLength, RecoverBuffer);
                            if (!__WriteFile(FileHandle, RecoverBuffer.Data, RecoverLength))
                            {
                                throw new IOException("Write error: " + Marshal.GetLastWin32Error());
                            }
                            RecoverOffset += RecoverLength;
                            DataSizeLeft -= RecoverLength;
                            if (TotalDataToRecover != 0)        //	to avoid division by zero error
                                SetupPercent((uint)((RecoverOffset * 100) / TotalDataToRecover));
                            else SetupPercent(100);
                        }
                        finally
                        {
                            LeavePausableSection();
                        }
                    }
                    finally
                    {
                        Monitor.Exit(RecoverBuffer);
                    }
                }
                // The success action runs while the handle is still open; the finally block closes
                // it afterwards.
                Config.ActionOnRecoverySuccess(Item, RecoverTargetName);
            }
            catch (Exception E)
            {
                // The handle is closed before the fail action, so that action can delete the
                // partial file.
                CloseDevice(FileHandle);
                // Marking the handle invalid stops the finally block from closing it a second
                // time, even where the fail action throws.
                FileHandle = new IntPtr(-1);
                Config.ActionOnRecoveryFail(Item, RecoverTargetName, E);
                // Rethrowing lets JobProc raise the error event for this file.
                throw E;
            }
            finally
            {
                // Progress is set to 100 on success, failure and stop alike.
                SetupPercent(100);
                if (FileHandle.ToInt32() != -1)
                    CloseDevice(FileHandle);
            }
        }

        protected sealed override void JobProc(object Context)
        {
            if (Context is object[])
            {
                object[] ParsedArgs = (object[])Context;
                if (ParsedArgs.Length != 2)
                    throw new InvalidOperationException("Invalid argument number to RecoverJob: " + ParsedArgs.Length);
                // The caller's setting is saved and suppression is turned off while setup runs. It
                // is restored once the recovery context exists, so later per-file work runs under
                // the caller's setting.
                bool SuppressErrors = SuppressJobException;
                SuppressJobException = false;
                
                FileSystemBlock FSBlk;
                FSBlk = ParsedArgs[0] as FileSystemBlock;
                if (FSBlk == null)
                    throw new InvalidOperationException("Invalid argument to RecoverJob: " + ParsedArgs[0].GetType().Name);

                RecoverConfiguration Config;
                Config = ParsedArgs[1] as RecoverConfiguration;
                if (Config == null)
                    throw new InvalidOperationException("Invalid argument to RecoverJob: " + ParsedArgs[1].GetType().Name);

                List<FSFileItem> FilesToRecover = new List<FSFileItem>();
                // The lazy enumeration is materialized once. Its count feeds TotalActions, and the
                // same list goes to PrepareRecoverContext and the copy loop.
                foreach (FSFileItem It in Config.EnumFilesToRecover())
                {
                    FilesToRecover.Add(It);
                }
                object RecoverContext = FSBlk.Provider.PrepareRecoverContext(FSBlk, FilesToRecover);
                SuppressJobException = SuppressErrors;

                TotalActions = (uint)FilesToRecover.Count;
                // One buffer of TransferBufferSize bytes is shared by every file in the run.
                Segment RecoverBuffer = new Segment(Config.TransferBufferSize);
                foreach (FSFileItem CurItem in FilesToRecover)
                {
                    // Stopping between files ends the loop. A stop inside a file throws from
                    // RecoverFile, is reported through the error event, and then ends the loop at
                    // this check.
                    if (IsStopping)
                        break;
                    SetupActionAndIncrement(CurItem.Name);

                    // If GenerateFileName throws, the error handlers receive null as the name.
                    string RecoverTargetName = null;
                    try
                    {
                        RecoverTargetName = Config.GenerateFileName(CurItem);
                        RecoverFile(FSBlk, CurItem, RecoverTargetName, RecoverContext, Config, RecoverBuffer);
                        // The OK handlers run only when RecoverFile returns without an exception.
                        SyncronizedCall(OnRecoverFileOkHandlers, this, FSBlk, CurItem, RecoverTargetName);
                    }
                    catch (Exception E)
                    {
                        SyncronizedCall(OnRecoverFileErrorHandlers, this, FSBlk, CurItem, RecoverTargetName, E);
                    }
                }
            }
            else throw new InvalidOperationException("Invalid arguments for RecoverJob: " + Context.GetType().Name);
        }

        public delegate void OnRecoverFileErrorProc(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string NotRecoveredName, Exception E);

        public delegate void OnRecoverFileOkProc(RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string RecoveredName);

        /// <summary>
        /// Subclasses choose which files to recover. The base class supplies naming, the transfer
        /// buffer size and the actions run after each file.
        /// </summary>
        public abstract class RecoverConfiguration
        {
            private FileSystemBlock _FSBlock;
            private RecoverJob _Job;

            public RecoverConfiguration(FileSystemBlock FSBlk, RecoverJob Job)
            {
                this._FSBlock = FSBlk;
                this._Job = Job;
            }

            protected FileSystemBlock FSBlock
            {
                get
                {
                    return _FSBlock;
                }
            }

            protected RecoverJob Job
            {
                get
                {
                    return _Job;
                }
            }

            /// <summary>
            /// RecoverFolderName has its trailing separators trimmed, so the separator between
            /// folder and path must come from NodePath. For example, folder "D:\out" and node path
            /// "\docs\a.txt" give "D:\out\docs\a.txt".
            /// </summary>
            public virtual string GenerateFileName(FSFileItem Item)
            {
                string NodePath = FSBlock.NodePath(Item, DataStreamDelimitter);
                if (HasParentSegment(NodePath))
                    throw new IOException("Invalid file name: " + NodePath);
                return RecoverFolderName + NodePath;
            }

            /// <summary>
            /// A segment counts only if it contains ".." and consists of nothing but dots and
            /// spaces. So "..", "..." and ".. " match, while "a..b" and "." do not; a null path
            /// returns false.
            /// </summary>
            private static bool HasParentSegment(string NodePath)
            {
                if (NodePath == null)
                    return false;
                foreach (string Part in NodePath.Split('/', '\\'))
                {
                    if (Part.IndexOf("..", StringComparison.Ordinal) >= 0 && Part.TrimEnd('.', ' ').Length == 0)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// The default accepts every item.
            /// </summary>
            public virtual bool BasicPredRecoverControl(FSFileItem Item, Segment FirstDataBulk, string FileNameOnDisk)
            {
                return true;
            }

            public virtual void PostRecoverControl(FSFileItem Item, string RecoveredFileName)
            {
            }

            /// <summary>
            /// This runs with the target file already closed. With the default setting it removes
            /// the partially written file.
            /// </summary>
            public virtual void ActionOnRecoveryFail(FSFileItem Item, string RecoveryFileName, Exception E)
            {
                if (DeleteUnsuccessfulRecoveredFiles)
                    if (File.Exists(RecoveryFileName))
                        File.Delete(RecoveryFileName);
            }

            public virtual void ActionOnRecoverySuccess(FSFileItem Item, string RecoveryFileName)
            {
            }

            public abstract IEnumerable<FSFileItem> EnumFilesToRecover();

            /// <summary>
            /// The setter strips every trailing '/' and '\'. For example, "D:\out\\" becomes
            /// "D:\out", and "/" becomes an empty string.
            /// </summary>
            public string RecoverFolderName
            {
                get
                {
                    return _RecoverFolderName;
                }
                set
                {
                    _RecoverFolderName = value;
                    int Len = _RecoverFolderName.Length;
                    while (Len > 0 && (_RecoverFolderName[Len - 1] == '\\' || _RecoverFolderName[Len - 1] == '/'))
                        Len--;
                    _RecoverFolderName = _RecoverFolderName.Substring(0, Len);
                }
            }
            private string _RecoverFolderName = "";
            public bool ForceFileRecovery = false;
            public bool DeleteUnsuccessfulRecoveredFiles = true;
            public string ForcedRecoveryLogSuffix = "-force.log";
            public char DataStreamDelimitter = ':';
            /// <summary>
            /// This sets the size of each chunk RecoverFile copies; the default is 1 MiB.
            /// </summary>
            public UInt32 TransferBufferSize = 1 * 1024 * 1024;

        }

        /// <summary>
        /// Recovers only the items whose IsUserSelected is set, in the order the block enumerates
        /// them.
        /// </summary>
        public class UserSelectedFilesConfiguration : RecoverConfiguration
        {
            public UnmarkFilePolicy UnmarkPolicy = UnmarkFilePolicy.DoNotUnmark;

            public UserSelectedFilesConfiguration(FileSystemBlock FSBlk, RecoverJob Job)
                : base(FSBlk, Job)
            {
            }

            public override IEnumerable<FSFileItem> EnumFilesToRecover()
            {
                foreach (FSFileItem It in FSBlock.EnumFileItems())
                {
                    if (It.IsUserSelected)
                        yield return It;
                }
                yield break;
            }

            public enum UnmarkFilePolicy
            {
                DoNotUnmark = 0,
                UnmarkSuccessfulRecovered = 1,
                UnmarkAllProcessed = 2
            }
        }

        /// <summary>
        /// Recovers every file item the block enumerates, without filtering.
        /// </summary>
        public class RecoverAllAutoConfiguration : RecoverConfiguration
        {
            public RecoverAllAutoConfiguration(FileSystemBlock FSBlk, RecoverJob Job)
                : base(FSBlk, Job)
            {
            }

            public override IEnumerable<FSFileItem> EnumFilesToRecover()
            {
                foreach (FSFileItem It in FSBlock.EnumFileItems())
                    yield return It;
                yield break;
            }
        }

    }
}
