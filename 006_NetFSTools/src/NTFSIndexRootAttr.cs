/*
 * Views an NTFS $INDEX_ROOT attribute value inside a Segment. The first 16 bytes hold the indexed
 * attribute type, collation rule, index block size and clusters per block, and the node header
 * follows at +16. EnumEntries walks the index entries lazily, bounded by the value length given at
 * construction.
 */
using System;
using System.Collections.Generic;
using Common;
using System.Runtime.InteropServices;
using System.Digishow.OSServices;

namespace NetFSTools
{
    public class NTFSIndexRootAttr    
    {

        private Segment __Segment;
        private UInt32 __Offset;
        private UInt32 __SizeLimit;
        private NTFSIndexHeader __IndexHeader;
        private NTFSTransport __Transport;

        /// <summary>
        /// The value needs at least 32 bytes, 16 for the fixed part and 16 for the header, which is
        /// parsed here.
        /// </summary>
        public NTFSIndexRootAttr(Segment Seg, UInt32 AOffset, UInt32 ASizeLimit, NTFSTransport ATransport)
        {
            if (ASizeLimit < 32)
                throw new NTFSException("Invalid index-root attribute size: " + ASizeLimit);

            __Segment = Seg;
            __Offset = AOffset;
            __IndexHeader = new NTFSIndexHeader(Seg, AOffset + 16, 16);
            __SizeLimit = ASizeLimit;
            __Transport = ATransport;
        }

        public NTFSTransport Transport
        {
            get { return __Transport; }
        }

        /// <summary>
        /// EntriesOffset counts from the header, so adding 16 makes off relative to the value
        /// start: EntriesOffset 16 puts the first entry at 32. The END-flagged entry is not
        /// yielded, and an entry that reaches SizeLimit throws during enumeration.
        /// </summary>
        public IEnumerable<NTFSIndexEntry> EnumEntries()
        {
            UInt32 off = __IndexHeader.EntriesOffset + 16;

            NTFSIndexEntry entry;
            while (off + 16 < __SizeLimit)
            {
                entry = new NTFSIndexEntry(__Segment, __Offset + off);

                if ((entry.Flags & INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) == INDEX_ENTRY_FLAGS.INDEX_ENTRY_END)
                    break;

                if (off + entry.Length < __SizeLimit)
                    yield return entry;
                else
                    throw new NTFSException("Invalid indexEntry");

                off += entry.Length;
            }
        }

        public UInt32 Offset
        {
            get { return __Offset; }
        }
        
        public Segment Segment
        {
            get { return __Segment; }
        }

        public NTFSIndexHeader IndexHeader
        {
            get { return __IndexHeader; }
        }

        public ATTR_TYPES AttrTypes
        {
            get
            {
                return (ATTR_TYPES)Marshal.ReadInt32(__Segment.Data, (int)__Offset);
            }
        }

        public COLLATION_RULES CollationRules
        {
            get
            {
                return (COLLATION_RULES)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 4);
            }
        }

        public UInt32 IndexBlockSize
        {
            get
            {
                return (UInt32)Marshal.ReadInt32(__Segment.Data, (int)__Offset + 8);
            }
        }

        /// <summary>
        /// A positive byte is returned as it is; a negative one, -n, gives 1 &lt;&lt; n, so -12
        /// yields 4096 and 0 yields 1.
        /// </summary>
        public UInt32 ClustersPerIndexBlock
        {
            get
            {
                SByte bvalue = (SByte)Marshal.ReadByte(__Segment.Data, (int)__Offset + 12);
                if (bvalue > 0)
                    return (UInt32)bvalue;

                return (UInt32)1 << -bvalue;
            }
        }
    }
}
