using System;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// A method of finding partitions in what a scan left in the context; ContextBuilder runs each
	/// finder after the scan.
	/// </summary>
	[ManageableJobPausable]
	[ManageableJobStopable]
	public abstract class PartitionFinder : ReportableThreadJob
	{
		protected FSScannerContext __Context;

		protected PartitionFinder(FSScannerContext Context) : base(1, 500)
		{
			__Context = Context;
		}

		public abstract string AlgorithmName
		{
			get;
		}

		public void Start()
		{
			Start(null);
		}
	}
}
