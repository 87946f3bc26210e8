/*
 * Exception types for segment writing: a message-carrying base type and two subtypes, one for
 * running out of space and one for termination, so callers can catch either case alone or both
 * through the base.
 */
using System;

namespace NetFSTools
{
    public class SegmentWriterException : Exception
    {
        public SegmentWriterException(string message)
            : base(message)
        {
        }

    }

    public class SegmentWriterOutOfSpaceException : SegmentWriterException
    {
        public SegmentWriterOutOfSpaceException(string message)
            : base(message)
        {
        }
    }

    public class SegmentWriterTerminatedException : SegmentWriterException
    {
        public SegmentWriterTerminatedException(string message)
            : base(message)
        {
        }

    }

}
