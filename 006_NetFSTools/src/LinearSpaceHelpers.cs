/*
 * Reads a span of a linear space into a managed byte array by pinning the array and passing the
 * space a Segment over its memory.
 */
using System;
using Common;

namespace NetFSTools
{
	public static class LinearSpaceHelpers
	{
		public const ulong	LINEAR_SIZE_NO_LIMIT		= 0xffffffffffffffff;
		public static void	ReadData( ILinearSpace space , ulong StartPos , uint Size , byte[] Destination )
		{
			unsafe
			{
				// The array must be non-empty, because its first element is pinned.
				fixed( byte* pt = &Destination[0] )
				{
					Segment	s = new Segment( new IntPtr(pt) , (uint)Destination.Length );
					try
					{
						space.ReadData( StartPos , Size , s );
					}
					finally
					{
						System.GC.SuppressFinalize(s);
					}
				}
			}
		}
	}
}
