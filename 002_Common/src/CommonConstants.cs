using System;

namespace Common
{
    /// <summary>
    /// Constants shared by the file-system code.
    /// </summary>
    public static class CommonConstants
    {
        /// <summary>
        /// The record number of an MFT reference; the high 16 bits hold the sequence number.
        /// </summary>
        public const ulong NTFS_MFT_REF_MASK = 0x0000FFFFFFFFFFFF;
        public const ulong NTFS_MFT_REF_UNKNOWN = 0xFFFFFFFFFFFFFFFF;
        public const uint NTFS_DEFAULT_MFT_ENTRY_SIZE = 1024;
        /// <summary>
        /// Compression units of 2^4 = 16 clusters.
        /// </summary>
        public const byte NTFS_DEFAULT_COMPRESSION_UNIT = 4;
        public const uint CLUSTER_SIZE_UNKNOWN = 0xFFFFFFFF;
        public const ulong UNKNOWN_SIZE = 0xFFFFFFFFFFFFFFFF;
    }
}
