/*
 * Runs a drive scan and then each partition finder, one after another, and reports their progress
 * as its own. Only one child job runs at a time. Its start and finish handlers record it in
 * __CurrentJob under __StateLock, and the pause, resume and stop overrides forward to whatever job
 * is recorded there. A child that starts while this job is already paused or stopping is paused or
 * stopped at once from its start handler, so requests made between children are not lost.
 */
using System;
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Context Builder reports the combined progress of all sequences
    /// </summary>
    [ManageableJobPausable]
    [ManageableJobStopable]
    public class ContextBuilder : ReportableThreadJob
    {
        private FSScannerContext __Context;
        private FSScanner __Scanner;
        private List<PartitionFinder> __PartitionFinders;
        /// <summary>
        /// Child job currently running. The start handlers set it and the finish handlers clear it,
        /// so it is null between children.
        /// </summary>
        private ManagableThreadJob __CurrentJob;
        private object __StateLock = new object();
        
        /// <summary>
        /// Position and elapsed milliseconds from the previous scanner report, used to turn the
        /// next report into a speed.
        /// </summary>
        private ulong __LastScannerPosition;
        private ulong __ScannerSpeed;
        private long __LastMillisValue;

        /// <summary>
        /// The action count passed to the base is one for the scan plus one per finder, matching
        /// the SetupActionAndIncrement calls in JobProc.
        /// </summary>
        public ContextBuilder(FSScannerContext Context, List<FSStructureValidator> Validators, List<PartitionFinder> PartitionFinders)
            : base((uint)(PartitionFinders.Count + 1), 500)
        {
            __Context = Context;
            

            __Scanner = new FSScanner(__Context, 1000);
            foreach (FSStructureValidator fsv in Validators)
            {
                __Scanner.RegisterStructureValidator(fsv);
            }
            __Scanner.OnReportNotify += new OnReportNotifyProc(__Scanner_OnReportNotify);
            __Scanner.OnStart += new OnStartProc(__Scanner_OnStart);
            __Scanner.OnFinish += new OnFinishProc(__Scanner_OnFinish);
            
            __PartitionFinders = new List<PartitionFinder>(PartitionFinders);
        }

        public FSScannerContext Context
        {
            get
            {
                return __Context;
            }
        }

        public ulong CurrentScannerPosition
        {
            get
            {
                return __Scanner.CurrentScannerPosition;
            }
        }

        public uint StructuresFound
        {
            get
            {
                return __Scanner.StructuresFound;
            }
        }

        public ulong ScannerSpeed
        {
            get
            {
                return __ScannerSpeed;
            }
        }

        /// <summary>
        /// Speed is bytes per millisecond since the previous report. Moving from position 10,000 to
        /// 30,000 while elapsed time goes from 1,000 to 1,500 ms gives 40.
        /// </summary>
        void __Scanner_OnReportNotify(ReportableThreadJob Sender)
        {
            SetupPercent(Sender.CurrentActionPercent);
            try
            {
                __ScannerSpeed = (ulong)((1.0 * (__Scanner.CurrentScannerPosition - __LastScannerPosition)) / (1.0 * (Sender.MillisecondsPassed - __LastMillisValue)));
            }
            catch(DivideByZeroException)
            {
                __ScannerSpeed = 0;
            }
            __LastMillisValue = Sender.MillisecondsPassed;
            __LastScannerPosition = __Scanner.CurrentScannerPosition;
        }

        #region ManageableJob Override
        /// <summary>
        /// Pauses this job first, then the child job if one is running. The lock keeps this in step
        /// with the start and finish handlers that change __CurrentJob.
        /// </summary>
        protected override void DoOnPause(ManagableThreadJob Job)
        {
            base.DoOnPause(Job);
            lock (__StateLock)
            {
                if (__CurrentJob != null)
                {
                    __CurrentJob.Pause();
                }
            }
        }

        protected override void DoOnResume(ManagableThreadJob Job)
        {
            base.DoOnResume(Job);
            lock (__StateLock)
            {
                if (__CurrentJob != null)
                {
                    __CurrentJob.Resume();
                }
            }
        }

        protected override void DoOnStopQuery(ManagableThreadJob Job)
        {
            base.DoOnStopQuery(Job);
            lock (__StateLock)
            {
                if (__CurrentJob != null)
                {
                    __CurrentJob.Stop();
                }
            }
        }
        #endregion 

        #region ReportableThreadJob Override
        /// <summary>
        /// The scanner and the finders are each started and waited on in turn. A stop after the
        /// scan skips every finder, and a stop during the finders ends the loop once the running
        /// finder completes.
        /// </summary>
        protected override void JobProc(object Context)
        {
            SetupActionAndIncrement("Scanning drive");
            __Scanner.Start();
            __Scanner.WaitCompletion();

            if (IsStopping)
                return;

            foreach (PartitionFinder pf in __PartitionFinders)
            {
                SetupActionAndIncrement("Searching partitions by method: " + pf.AlgorithmName);
                // Handlers are attached just before each finder starts, so its OnStart can record
                // it as the current job and apply a pending pause or stop.
                pf.OnReportNotify += new OnReportNotifyProc(PartitionFinder_OnReportNotify);
                pf.OnStart += new OnStartProc(PartitionFinder_OnStart);
                pf.OnFinish += new OnFinishProc(PartitionFinder_OnFinish);
                pf.Start();
                pf.WaitCompletion();
                if (IsStopping)
                    break;
            }
        }
        #endregion
        
        #region Public Methods

        public void Start()
        {
            Start(null);
        }

        #endregion

        #region Event Handlers

        void PartitionFinder_OnFinish(ManagableThreadJob Job)
        {
            lock (__StateLock)
            {
                __CurrentJob = null;
            }
        }

        void __Scanner_OnFinish(ManagableThreadJob Job)
        {
            lock (__StateLock)
            {
                __CurrentJob = null;
            }
        }

        void PartitionFinder_OnStart(ManagableThreadJob Job)
        {
            lock (__StateLock)
            {
                __CurrentJob = Job;
                // Carries this job's current pause or stop state over to the child that has just
                // started.
                if (State == ManageableThreadJobState.Paused)
                    __CurrentJob.Pause();
                if (IsStopping)
                    __CurrentJob.Stop();
            }
        }

        void __Scanner_OnStart(ManagableThreadJob Job)
        {
            lock (__StateLock)
            {
                __CurrentJob = Job;
                if (State == ManageableThreadJobState.Paused)
                    __CurrentJob.Pause();
                if (IsStopping)
                    __CurrentJob.Stop();
            }
        }

        void PartitionFinder_OnReportNotify(ReportableThreadJob Sender)
        {
            SetupPercent(Sender.CurrentActionPercent);
        }
        #endregion
    }
}
