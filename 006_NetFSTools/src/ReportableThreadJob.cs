/*
 * Adds step and percent progress tracking to a ManagableThreadJob. Subclasses advance through a
 * fixed number of named actions and set a percent within each one. An optional timer, started and
 * stopped with the job, raises OnReportNotify every ReportPeriod milliseconds so listeners can
 * read the progress properties.
 */
using System;
using Common;
namespace NetFSTools
{
	/// <summary>
	/// Summary description for ReportableThreadJob.
	/// </summary>
	public abstract class ReportableThreadJob : ManagableThreadJob
	{
		public delegate void OnReportNotifyProc(ReportableThreadJob Sender);

		public event OnReportNotifyProc OnReportNotify;
		#region Private members
		string __CurrentActionName;
		uint __CurrentAction;
		uint __TotalActions;
		uint __CurrentActionPercent;
		long __MillisecondsPassed;
		System.Timers.Timer __ReportTimer;
		#endregion
		public ReportableThreadJob(uint TotalActions, int ReportPeriod)
		{
			__CurrentActionName="Initialized";
			__TotalActions=TotalActions;
			__CurrentAction=0;
			__CurrentActionPercent=0;
			if(ReportPeriod>0)
			{
				__ReportTimer=new System.Timers.Timer();
				// With a timer, OnReportNotify starts with an empty handler so the null checks
				// pass; with ReportPeriod of 0 or less it stays null until a listener subscribes.
				OnReportNotify=new OnReportNotifyProc(DoOnReportNotify);
				__ReportTimer.Interval=ReportPeriod;
				__ReportTimer.Elapsed+=new System.Timers.ElapsedEventHandler(__ReportTimer_Elapsed);
			}
		}

		private void __ReportTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Time is counted in timer ticks: three ticks at 500 ms give 1500, the interval added
			// once per tick.
			__MillisecondsPassed+=(long)__ReportTimer.Interval;
			if(OnReportNotify!=null)
			{
				SyncronizedCall(OnReportNotify,new object[]{this});
			}
		}
		public long MillisecondsPassed
		{
			get
			{
				return  __MillisecondsPassed;
			}
		}
		public int ReportPeriod
		{
			get
			{
				if(__ReportTimer!=null)
				{
					return (int)__ReportTimer.Interval;
				}
				// -1 means no timer was created.
				return -1;
			}
		}
		protected override void DoOnFinish(ManagableThreadJob Job)
		{
			// Fires one final report, lets the base finish, then stops the timer.
			if(OnReportNotify!=null)
			{
				OnReportNotify(this);
			}
			base.DoOnFinish (Job);
			if(__ReportTimer!=null)
			{
				__ReportTimer.Enabled=false;
			}
		}
		protected override void DoOnStart(ManagableThreadJob Job)
		{
			base.DoOnStart (Job);
			if(__ReportTimer!=null)
			{
				__ReportTimer.Enabled=true;
			}
		}
		protected void DoOnReportNotify(ReportableThreadJob Sender)
		{
		}
		public string CurrentActionName
		{
			get
			{
				return __CurrentActionName;
			}
		}
		public uint CurrentActionPercent
		{
			get
			{
				return __CurrentActionPercent;
			}
		}
		public uint TotalActions
		{
			get
			{
				return __TotalActions;
			}
			protected set
			{
				__TotalActions=value;
			}
		}
		public uint CurrentAction
		{
			get
			{
				return __CurrentAction;
			}
		}
		protected void  SetupActionAndIncrement(string ActionName)
		{
			// Guards the action count: with TotalActions 2, the third call throws because
			// CurrentAction already equals 2.
			if(__CurrentAction==__TotalActions)
			{
				throw new InvalidOperationException("Invalid total operations value or invalid action increment");
			}
			__CurrentAction+=1;
			__CurrentActionName=ActionName;
			__CurrentActionPercent=0;
			if(OnReportNotify!=null)
			{
				SyncronizedCall(OnReportNotify,new object[]{this});
			}
		}
		protected void SetupPercent(uint Percent)
		{
			// No notification is sent here; listeners see the new percent on the next timer tick
			// or action change.
			__CurrentActionPercent=Percent;
		}
	}
}
