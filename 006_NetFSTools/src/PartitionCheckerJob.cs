/*
 * Enumerates the partitions of a cluster space and reports each one. It then runs an NTFS or FAT
 * checker on each partition of those types inside a BoundedClusterSpace and relays the checker's
 * messages as its own. Checkers run one at a time: JobProc stores the running one in
 * __CurrentChecker under __CheckerLock and waits for it outside the lock, so the pause, resume and
 * stop overrides and the SubAction properties can reach it meanwhile. A failure while reading the
 * partition table ends the job early; a failure during checking is reported and the job still
 * finishes its percent.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Checks a space for partitions and executes an appropriate checkers
    /// </summary>
    [ManageableJobStopable]
    [ManageableJobPausable]
    public class PartitionCheckerJob : BaseSpaceCheckerJob
    {
        private BaseSpaceCheckerJob __CurrentChecker;
        private object __CheckerLock= new object();

        /// <summary>
        /// The action count 3 matches the three SetupActionAndIncrement calls in JobProc. Some of
        /// them are skipped when no partition is found, the table cannot be read, or the job is
        /// stopping.
        /// </summary>
        public PartitionCheckerJob(IClusterSpace Space, int ReportPeriod)
            : base(Space,3,ReportPeriod)
        {

        }

        /// <summary>
        /// Pauses this job, then the running checker if there is one.
        /// </summary>
        protected override void DoOnPause(ManagableThreadJob Job)
        {
            base.DoOnPause(Job);
            lock (__CheckerLock)
            {
                if (__CurrentChecker != null)
                    __CurrentChecker.Pause();
            }
        }

        protected override void DoOnResume(ManagableThreadJob Job)
        {
            base.DoOnResume(Job);
            lock (__CheckerLock)
            {
                if (__CurrentChecker != null)
                    __CurrentChecker.Resume();
            }
        }


        protected override void DoOnStopQuery(ManagableThreadJob Job)
        {
            base.DoOnStopQuery(Job);
            lock (__CheckerLock)
            {
                if (__CurrentChecker != null)
                    __CurrentChecker.Stop();
            }
        }

        /// <summary>
        /// Returns the running checker's action name, or an empty string between checkers.
        /// </summary>
        public string SubActionName
        {
            get
            {
                lock (__CheckerLock)
                {
                    if (__CurrentChecker != null)
                        return __CurrentChecker.CurrentActionName;
                    else
                        return "";
                }
            }
        }

        public uint SubActionPercent
        {
            get
            {
                lock (__CheckerLock)
                {
                    if (__CurrentChecker != null)
                        return __CurrentChecker.CurrentActionPercent;
                    else
                        return 0;
                }
            }
        }

        protected override void JobProc(object Context)
        {
            List<PartitionInfo> partitions = new List<PartitionInfo>();
            ulong TotalDataSize = 0;
            try
            {
                SetupActionAndIncrement("Looking for partitions");
                // Find all of the partitions
                foreach (PartitionInfo pi in PartitionTable.EnumPartitions(Space))
                {
                    // Extended partitions are left out of the data total used for the
                    // unpartitioned-space notice.
                    if (pi.PartitionType != EPartitionType.ExtendedPartition)
                        TotalDataSize += pi.Size;
            
                    EnterPausableSection();
                    try
                    {
                        Emit(ESpaceCheckerMessageType.fscmtNotify, 
string.Format("Found partition (type: {2}) at sector {0}. Partition size: {1}. ", pi.StartingSector, pi.FriendlyPartitionSize, pi.FriendlyPartitionType));
                        partitions.Add(pi);
                        // A stop ends enumeration right after the current partition is recorded.
                        if (IsStopping)
                            break;
                        if (pi.PartitionType == EPartitionType.UNKPartition)
                            Emit(ESpaceCheckerMessageType.fscmtWarning, "Found partition of an unknown type at sector " + pi.StartingSector + ". Partition size: " + pi.FriendlyPartitionSize);
                    }
                    finally
                    {
                        LeavePausableSection();
                    }
                }

            }
            catch (Exception e)
            {
                // Errors from Emit here are swallowed so the job can still return. No file system
                // is checked after a partition-table failure.
                try
                {
                    Emit(ESpaceCheckerMessageType.fscmtError,
                        "Error in partition table: " + e.Message);
                    Emit(ESpaceCheckerMessageType.fscmtWarning,
                        "Cannot diagnose file systems because there was an error reading partition table");
                }
                catch 
                {
                    
                }
                return;
            }

            try
            {
                ulong DiskVolumeBytes = Space.ClusterCount * Space.ClusterSize;
                // The notice appears when partitions cover less than 90% of the space: 80 GB of
                // partitions on a 100 GB space reports 20%. On an empty space the comparison is
                // false, so the division never runs.
                if (TotalDataSize < DiskVolumeBytes * 0.9)
                    Emit(ESpaceCheckerMessageType.fscmtNotify,
                        String.Format("{0}% of the disk is not associated with any partition.", 100 - (TotalDataSize * 100 / DiskVolumeBytes)));

                if (partitions.Count == 0)
                {
                    Emit(ESpaceCheckerMessageType.fscmtWarning, "No partitions have been found");
                }
                else
                {
                    SetupActionAndIncrement("Checking File Systems");
                    SetupPercent(0);
                    // Each partition adds an equal integer share. With 3 partitions the share is
                    // 33, so the percent reads 33, 66 and 99, then 100 after the loop.
                    uint PartDelta = (uint)(100 / partitions.Count);
                    uint PartCounter = 1;

                    foreach (PartitionInfo pi in partitions)
                    {
                        if (IsStopping)
                            break;
                        IClusterSpace partspace=null;
                        try
                        {
                            // A partition that BoundedClusterSpace rejects with
                            // InvalidOperationException is reported as out of disk bounds and
                            // skipped. The continue also skips the percent step for it.
                            partspace = new BoundedClusterSpace(Space, pi.StartingSector, pi.SectorCount);
                        }
                        catch (InvalidOperationException)
                        {
                            Emit(ESpaceCheckerMessageType.fscmtWarning, "Partition " + pi.StartingSector.ToString() + "-" + (pi.StartingSector + pi.SectorCount).ToString() + " is out of disk bounds");
                            continue;
                        }
                        if (pi.PartitionType == EPartitionType.NTFSPartition)
                        {
                            Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking NTFS partition at sector " + pi.StartingSector + ". Partition size: " + pi.FriendlyPartitionSize);

                            // Because IsStopping is checked inside the lock, a stop either arrives
                            // first and ends the loop here, or finds the new checker in
                            // __CurrentChecker and stops it. A pause already in effect is applied
                            // to the checker right after it starts.
                            lock (__CheckerLock)
                            {
                                if (IsStopping)
                                    break;
                                __CurrentChecker = new NTFSCheckerJob(partspace, ReportPeriod);
                                __CurrentChecker.OnEmit += new EmitSpaceCheckerMessageProc(__CurrentChecker_OnEmit);
                                __CurrentChecker.Start();
                                if (State == ManageableThreadJobState.Paused)
                                    __CurrentChecker.Pause();
                            }
                            
                            // The wait happens outside the lock so the pause, resume and stop
                            // overrides can take the lock while the checker runs.
                            __CurrentChecker.WaitCompletion();
                            
                            lock (__CheckerLock)
                            {
                                // Cleared so later control calls and SubAction reads do not reach
                                // a finished checker.
                                __CurrentChecker = null;
                            }
                        }
                        else if (pi.PartitionType == EPartitionType.FAT12Partition ||
                            pi.PartitionType == EPartitionType.FAT16Partition ||
                            pi.PartitionType == EPartitionType.FAT32Partition)
                        {
                            Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking FAT partition at sector " + pi.StartingSector + ". Partition size: " + pi.FriendlyPartitionSize);
                            
                            lock (__CheckerLock)
                            {
                                if (IsStopping)
                                    break;
                                __CurrentChecker = new FATCheckerJob(partspace, ReportPeriod);
                                __CurrentChecker.OnEmit += new EmitSpaceCheckerMessageProc(__CurrentChecker_OnEmit);
                                __CurrentChecker.Start();
                                if (State == ManageableThreadJobState.Paused)
                                    __CurrentChecker.Pause();
                            }

                            __CurrentChecker.WaitCompletion();
                            
                            lock (__CheckerLock)
                            {
                                __CurrentChecker = null;
                            }
                        }

                        // Partitions of other types are not checked but still advance the percent.
                        SetupPercent(PartCounter * PartDelta);
                        PartCounter++;
                    }
                }
            }
            catch (Exception e)
            {
                Emit(ESpaceCheckerMessageType.fscmtError, "Error checking partitions: " +  e.Message);
            }

            // The percent is set to 100 even after a stop or an error. The Complete action is
            // entered only when the job is not stopping, and any failure there is ignored.
            SetupPercent(100);
        
            if (!IsStopping)
            {
                try
                {
                    SetupActionAndIncrement("Complete");
                    SetupPercent(100);
                }
                catch
                { 
                    //Ignore!!!
                }
            }
        }

        /// <summary>
        /// Relays each checker message through this job's own Emit.
        /// </summary>
        private void __CurrentChecker_OnEmit(ESpaceCheckerMessageType MessageType, string Message)
        {
 	        Emit(MessageType, Message);
        }
    }
}
