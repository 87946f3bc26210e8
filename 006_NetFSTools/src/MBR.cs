/*
 * Reads a 512-byte master or extended boot record: it checks the 0x55AA signature in bytes 510 and
 * 511 and copies the four 16-byte partition entries at 0x1BE into packed structs. The entries are
 * parsed even when the signature is missing, so IsValidMBR tells whether they mean anything.
 */
using System;
using System.Runtime.InteropServices;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// A master or extended boot record: four partition entries at 0x1BE and the 0x55AA signature.
    /// </summary>
    public class MBR
    {
        /// <summary>
        /// Pack = 1 stops padding before the two uints, so each entry stays 16 bytes, the stride
        /// the constructor steps by.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SPartitionEntry
        {
            public byte status;
            public byte first_head;
            public byte first_sector;
            public byte first_cylinder;
            public byte partition_type;
            public byte last_head;
            public byte last_sector;
            public byte last_cylinder;
            public uint starting_sector;
            public uint sectors_count;
        }

        private SPartitionEntry[] __Entries = new SPartitionEntry[4];
        private bool __Valid;

        public MBR(Segment Sector)
        {
            __Valid = Marshal.ReadByte(Sector.Data, 510) == 0x55 && Marshal.ReadByte(Sector.Data, 511) == 0xAA;
            for (int i = 0; i < 4; i++)
                __Entries[i] = (SPartitionEntry)Marshal.PtrToStructure(Sector.Data + 0x1BE + 16 * i, typeof(SPartitionEntry));
        }

        public bool IsValidMBR()
        {
            return __Valid;
        }

        public SPartitionEntry[] Entries
        {
            get { return __Entries; }
        }
    }
}
