using System;

namespace NetFSTools
{
    /// <summary>
    /// A partition record that cannot be read as one.
    /// </summary>
    public class PartitionTableError : Exception
    {
        public PartitionTableError(string Message)
            : base(Message)
        {
        }
    }
}
