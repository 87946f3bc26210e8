/*
 * Reports a range that runs past the end of a space. For example, its message reads "read of [10,
 * 4] on space with size 12".
 */
using System;

namespace Common
{
    public class SpaceAccessViolationException : SpaceException
    {
        public SpaceAccessViolationException(ulong Address, UInt32 BulkSize, UInt64 SpaceSize)
            : base("Space access error: read of [" + Address + ", " + BulkSize + "] on space with size " + SpaceSize)
        {
        }
    }
}
