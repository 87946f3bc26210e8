/*
 * The base exception for space errors, plus static checks made before a read into a Segment. Each
 * AssertParameters overload throws SpaceAccessViolationException for a range past the space end,
 * and SpaceException when the destination is too small.
 */
using System;

namespace Common
{
    public class SpaceException : Exception
    {
        public SpaceException(string Message)
            : base(Message)
        {
        }

        public static void AssertParameters(IClusterSpace Space, ulong StartCuster, uint ClusterCount, Segment Destination)
        {
            // For a space of 100 clusters, a start of 98 with a count of 3 gives 101 > 100 and
            // throws.
            if (StartCuster + ClusterCount > Space.ClusterCount)
                throw new SpaceAccessViolationException(StartCuster, ClusterCount, Space.ClusterCount);
            // The destination must hold whole clusters in bytes, so 3 clusters of 512 bytes need
            // at least 1536 bytes.
            if (Destination.Size < ClusterCount * Space.ClusterSize)
                throw new SpaceException("Invalid destination buffer");
        }

        public static void AssertParameters(ILinearSpace Space, ulong StartPos, uint Count, Segment Destination)
        {
            if (StartPos + Count > Space.Size)
                throw new SpaceAccessViolationException(StartPos, Count, Space.Size);
            if (Destination.Size < Count)
                throw new SpaceException("Invalid destination buffer");
        }
    }
}
