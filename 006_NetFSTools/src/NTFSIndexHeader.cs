/*
 * Reads an NTFS index node header and the index entries that follow it, directly from a Segment's
 * memory. NTFSIndexHeader copies its offset and length fields once in its constructor.
 * NTFSIndexEntry keeps only the segment and offset and reads each field on demand. Callers find
 * the first entry through EntriesOffset and then step from entry to entry by each entry's Length.
 */
using System;
using Common;
using System.Runtime.InteropServices;
using System.Digishow.OSServices;

namespace NetFSTools
{
    public class NTFSIndexHeader
    {
        private Segment __Segment;
        private UInt32 __Offset;
        private UInt32 __EntriesOffset;
        private UInt32 __IndexLength;
        private UInt32 __AllocatedSize;
        private INDEX_HEADER_FLAGS __Flags;

        /// <summary>
        /// SizeLimit must be at least 16 and fit in the segment from Offset. The 32-bit fields at
        /// +0, +4 and +8 must each be multiples of 8, and the flags byte comes from +12.
        /// </summary>
        public NTFSIndexHeader(Segment Seg, UInt32 Offset, UInt32 SizeLimit)
        {
            if (Offset + SizeLimit > Seg.Size || SizeLimit < 16)
                throw new NTFSException("Invalid Index header");

            __Segment = Seg;
            __Offset = Offset;
            __EntriesOffset = (UInt32)Marshal.ReadInt32(Seg.Data, (int)Offset);
            if ((__EntriesOffset & 7) != 0)
                throw new NTFSException("Invalid index header: entries offset invalid value");

            __IndexLength = (UInt32)Marshal.ReadInt32(Seg.Data, (int)Offset + 4);
            if ((__IndexLength & 7) != 0)
                throw new NTFSException("Invalid index header: entries offset invalid value");

            __AllocatedSize = (UInt32)Marshal.ReadInt32(Seg.Data, (int)Offset + 8);
            if ((__AllocatedSize & 7) != 0)
                throw new NTFSException("Invalid index header: entries offset invalid value");
            
            __Flags = (INDEX_HEADER_FLAGS)Marshal.ReadByte(Seg.Data, (int)Offset+12);
        }

        public UInt32 EntriesOffset
        {
            get
            {
                return __EntriesOffset;
            }
        }

        public UInt32 IndexLength
        {
            get
            {
                return __IndexLength;
            }
        }

        public UInt32 AllocatedSize
        {
            get
            {
                return __AllocatedSize;
            }
        }

        public UInt32 Offset
        {
            get
            {
                return __Offset;
            }
        }

        public Segment Segment
        {
            get { return __Segment; }
        }
    }

    public class NTFSIndexEntry
    {
        private Segment __Segment;
        private UInt32 __Offset;
        
        /// <summary>
        /// The fixed 16 bytes are checked first because Length reads offset 8. Length must then be
        /// a multiple of 8, be at least 16 and end inside the segment: an entry at 4080 in a
        /// 4096-byte segment passes only with Length 16.
        /// </summary>
        public NTFSIndexEntry(Segment Seg, UInt32 AOffset)
        {
            __Segment = Seg;
            __Offset = AOffset;

            if (AOffset + 16 > Seg.Size)
                throw new NTFSException("Not enough buffer for index entry");

            if ((Length & 7) != 0 || Length < 16)
                throw new NTFSException("'Invalid NTFS index entry");

            if (AOffset + Length > Seg.Size)
                throw new NTFSException("Not enough buffer for index entry. Stage#2");

        }

        public UInt64 IndexedFileMFTRef
        {
            get
            {
                return (UInt64)Marshal.ReadInt64(__Segment.Data, (int)__Offset);
            }            
        }

        public UInt16 DataOffset
        {
            get
            {
                return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset);
            }            
        }

        public UInt16 DataLength
        {
            get
            {
                return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 2);
            }
        }

        public UInt16 Length
        {
            get
            {
                return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 8);
            }
        }

        public UInt16 KeyLength
        {
            get
            {
                return (UInt16)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 10);
            }
        }

        /// <summary>
        /// The flags are read as a 16-bit value at +12.
        /// </summary>
        public INDEX_ENTRY_FLAGS Flags
        {
            get
            {
                return (INDEX_ENTRY_FLAGS)Marshal.ReadInt16(__Segment.Data, (int)__Offset + 12);
            }
        }

        /// <summary>
        /// The key starts right after the 16-byte fixed part and spans KeyLength bytes.
        /// </summary>
        public Segment Key
        {
            get
            {
                return new Segment(__Segment, __Offset  + 16, KeyLength);
            }
        }

        public Segment Segment
        {
            get { return __Segment; }
        }

        public UInt32 Offset
        {
            get { return __Offset; }
        }
    }

}
