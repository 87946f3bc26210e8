/*
 * Declares an event-argument type carrying a zero-filling flag, and an abstract, positioned,
 * disposable writer of segments.
 */
using System;
using Common;

namespace NetFSTools
{
	public class FillZeroArgs : EventArgs
	{
		private bool	__IsZeroFilling;
		public FillZeroArgs( bool isZeroFilling )
		{
			__IsZeroFilling = isZeroFilling;
		}

		public bool	IsZeroFilling { get { return __IsZeroFilling; } }
	}

	public abstract class SegmentWriter : IDisposable
	{
		protected	bool		terminated;

		public abstract long	Position
		{
			get;
			set;
		}
		public          void	Terminate()
		{
			// This only raises the flag. Derived writers decide when to check it.
			terminated	= true;
		}

		public abstract void	Write(Segment s, uint dataLength);

		public abstract void	Dispose();
	}
}
