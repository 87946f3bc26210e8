/*
 * Parses one NTFS MFT record held in a Segment and answers questions about its header and
 * attributes. The constructor checks the record size, sector size, header offsets and update
 * sequence array, and writes the sector fixups back into the segment. It then walks the attribute
 * headers from attrs_offset, wrapping each one in a resident or non-resident transport and sorting
 * it into lists. Every later query reads only those lists and the marshalled header, and the name,
 * index and data views it builds point into the same segment.
 */
using System;
using Common;
using System.Runtime.InteropServices;
using System.Digishow.OSServices;
using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// Getters hand out the internal lists themselves, so changes a caller makes to them are seen
    /// by every later query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=2, CharSet=CharSet.Unicode)]    
    public class NTFSFileEntry
    {        
        /// <summary>
        /// Header copy marshalled from the start of the segment before the fixup pass runs.
        /// </summary>
        private MFT_RECORD __mft_record;
        private Segment __Segment;
        /// <summary>
        /// Every parsed attribute in on-disk order; the two lists below hold the same transports
        /// split by the non-resident flag.
        /// </summary>
        private List<NTFSTransport> __AttrTransports = new List<NTFSTransport>();
        private List<NTFSResidentTransport> __ResidentTransports = new List<NTFSResidentTransport>();
        private List<NTFSNonResidentTransport> __NonResidentTransports = new List<NTFSNonResidentTransport>();
        private ulong __MFTRef;
        private UInt64 __Tag; //Just payload...
        /// <summary>
        /// True only for a base record whose attribute walk met no AT_ATTRIBUTE_LIST.
        /// </summary>
        private bool __IsCompleteDescriptor;
        private bool __HasAttrLists;
        private bool __HasNonResidentAttrLists;

        /// <summary>
        /// Eight record magics pass this check, but for BAAD and NULL the constructor returns right
        /// after the header checks, so their attribute lists stay empty.
        /// </summary>
        internal static bool is_valid_mft_magic(NTFS_RECORD_TYPES magic)
        {
            return (magic == NTFS_RECORD_TYPES.magic_FILE ||
                    magic == NTFS_RECORD_TYPES.magic_HOLE ||
                    magic == NTFS_RECORD_TYPES.magic_RSTR ||
                    magic == NTFS_RECORD_TYPES.magic_RCRD ||
                    magic == NTFS_RECORD_TYPES.magic_CHKD ||
                    magic == NTFS_RECORD_TYPES.magic_BAAD ||
                    magic == NTFS_RECORD_TYPES.magic_NULL ||
                    magic == NTFS_RECORD_TYPES.magic_INDX);
        }

        /// <summary>
        /// When CloneSegment is false, the fixups below are written into the caller's own Segment
        /// object. Any failed check throws NTFSException.
        /// </summary>
        public NTFSFileEntry(Segment ASegment, UInt32 ASectorSize, bool CloneSegment, UInt64 AMFTRef)
        {
            __MFTRef = AMFTRef;
            if (CloneSegment)
                __Segment = (Segment)ASegment.Clone();
            else
                __Segment = ASegment;
            UInt32 r_size = (UInt32)__Segment.Size;
            IntPtr p = __Segment.Data;


            // x & (x - 1) clears the lowest set bit, so it is zero only for powers of two: 1024 &
            // 1023 = 0 passes, while 1000 & 999 = 992 fails.
            if ((r_size & (r_size - 1)) != 0 ||
                r_size < 512)
                throw new NTFSException("Invalid MFT record size: " + r_size);
            
            if ((ASectorSize & (ASectorSize - 1)) != 0)
                throw new NTFSException("Invalid sector size: " + ASectorSize);

            __mft_record = (MFT_RECORD)Marshal.PtrToStructure(p, typeof(MFT_RECORD));

            NTFS_RECORD_TYPES magic = __mft_record.magic;
            if (!is_valid_mft_magic(magic))
                throw new NTFSException("Invalid MFT file entry type: " + __mft_record.magic);

            if ((__mft_record.attrs_offset & 7) != 0)
                throw new NTFSException("Invalid attribute offset in MFT entry: " + __mft_record.attrs_offset);

            if ((__mft_record.bytes_in_use & 7) != 0)
                throw new NTFSException("Invalid 'bytes_in_use' field in MFT entry: " + __mft_record.bytes_in_use);

            UInt32 us_ofs = __mft_record.usa_ofs;
            UInt32 us_count = __mft_record.usa_count;

            // The update sequence array holds usa_count 16-bit words from usa_ofs and must lie
            // inside the record, because the fixup loop reads from it.
            if (us_ofs + us_count * 2 > r_size)
                throw new NTFSException("Invalid usa_ofs/usa_count: " + __mft_record.usa_ofs + "/" + __mft_record.usa_count);

            if (magic == NTFS_RECORD_TYPES.magic_BAAD ||
                magic == NTFS_RECORD_TYPES.magic_NULL)
                return;
            
            // Word 0 of the array is the expected value, and the last two bytes of each sector
            // must hold it before they are replaced with array word c. With 512-byte sectors, a
            // 1024-byte record and usa_count 3, offsets 510 and 1022 are checked and restored from
            // words 1 and 2, and the loop ends at 1536. The loop stops when either the sectors or
            // the array words run out.
            UInt32 next_sec_off = ASectorSize;
            UInt32 c = 1;
            Int16 usn = Marshal.ReadInt16(p, (int)us_ofs);
            while (next_sec_off <= r_size && c < us_count)
            {
                Int16 sector_usn = Marshal.ReadInt16(p, (int)next_sec_off - 2);
                if (sector_usn != usn)
                {
                    throw new NTFSException("USN validation failed");
                }

                Int16 repl_us = Marshal.ReadInt16(p, (int)us_ofs + (int)c * 2);
                Marshal.WriteInt16(p, (int)next_sec_off - 2, repl_us);

                next_sec_off += ASectorSize;
                ++c;
            }

            // Completeness starts true only for base records and is cleared once an attribute list
            // is seen.
            UInt32 off = __mft_record.attrs_offset;
            if (IsBaseEntry)
                __IsCompleteDescriptor = true;

            NTFSTransport transport;
            do
            {
                // The type field needs 4 bytes; an AT_END marker ends the walk without adding a
                // transport.
                if (off + 4 > r_size)
                    throw new NTFSException("Invalid attribute sequence in MFT-entry");

                ATTR_TYPES attr_type = (ATTR_TYPES)Marshal.ReadInt32(p, (int)off);

                if (attr_type == ATTR_TYPES.AT_END)
                    break;

                if (attr_type == ATTR_TYPES.AT_ATTRIBUTE_LIST)
                {
                    __IsCompleteDescriptor = false;
                    __HasAttrLists = true;
                }

                // The fixed header part needs 24 bytes here; the non-resident flag is the byte at
                // offset 8.
                if (off + 24 > r_size)
                {
                    throw new NTFSException("Invalid attribute offset in MFT entry: " + off);
                }

                byte non_resident = Marshal.ReadByte(p, (int)off + 8);

                if (non_resident != 0)
                {
                    transport = new NTFSNonResidentTransport(__Segment, off);
                    __NonResidentTransports.Add((NTFSNonResidentTransport)transport);

                    if (attr_type == ATTR_TYPES.AT_ATTRIBUTE_LIST)
                    {                        
                        __HasNonResidentAttrLists = true;
                    }
                }
                else
                {
                    var resident_transport = new NTFSResidentTransport(__Segment, off);
                    __ResidentTransports.Add(resident_transport);
                    transport = resident_transport;

                }

                // The next header starts at off plus this attribute's Length. A transport with
                // Length 0 is still added, and it then ends the loop so the walk cannot repeat the
                // same offset.
                off += transport.Length;
                __AttrTransports.Add(transport);
            } while (transport.Length > 0);
        }

        /// <summary>
        /// Takes the first non-resident attribute that starts at VCN 0 and is not compressed, and
        /// divides AllocatedSize by its VCN count: 8192 bytes over VCNs 0..1 gives 4096. Only that
        /// first match is tried. The result is CLUSTER_SIZE_UNKNOWN when no attribute qualifies or
        /// the quotient is not a power of two.
        /// </summary>
        public UInt32 DetermineClusterSize()
        {
            if (__NonResidentTransports.Count > 0)
            {
                foreach (var x in __NonResidentTransports)
                {
                    // The HighestVCN guard keeps HighestVCN + 1 from wrapping to 0 and dividing by
                    // zero.
                    if (x.LowestVCN == 0 && !x.IsCompressed && x.HighestVCN != UInt64.MaxValue)
                    {
                        UInt32 cs = (UInt32)(x.AllocatedSize / (x.HighestVCN + 1));
                        if ( (cs & (cs - 1)) != 0) //power of 2
                            return CommonConstants.CLUSTER_SIZE_UNKNOWN;

                        return cs;
                    }
                }

                return CommonConstants.CLUSTER_SIZE_UNKNOWN;
            }

            return CommonConstants.CLUSTER_SIZE_UNKNOWN;
        }


        //Properties
        public Segment Segment
        {
            get { return __Segment;  }
        }

        public NTFS_RECORD_TYPES Magic
        {
            get
            {
                return __mft_record.magic;
            }
        }

        public List<NTFSTransport> AttrTransports
        {
            get { return __AttrTransports; }
        }

        public List<NTFSNonResidentTransport> NonResidents
        {
            get { return __NonResidentTransports;  }
        }

        public List<NTFSResidentTransport> Residents
        {
            get { return __ResidentTransports; }
        }

        public  UInt64 MFTRef
        {
            get
            {
                return __MFTRef;
            }
        }
        

        public bool IsBaseEntry
        {
            get
            {
                return __mft_record.base_mft_record == 0;
            }
        }

        public UInt64 BaseMFTRef
        {
            get
            {
                return __mft_record.base_mft_record;
            }
        }

        public bool IsCompleteDescriptor
        {
            get
            {
                return __IsCompleteDescriptor;
            }
        }

        public bool HasAttrLists
        {
            get
            {
                return __HasAttrLists;
            }
        }

        public bool HasNonResidentAttrLists
        {
            get
            {
                return __HasNonResidentAttrLists;
            }
        }
        
        public bool IsDeleted
        {
            get
            {
                return (__mft_record.flags & MFT_RECORD_FLAGS.MFT_RECORD_IN_USE) == 0;
            }

        }

        public bool IsDirectoryEntry
        {
            get
            {
                return ((__mft_record.flags & MFT_RECORD_FLAGS.MFT_RECORD_IS_DIRECTORY) != 0);
            }
        }

        public UInt16 LinkCount
        {
            get
            {
                return __mft_record.link_count;
            }
        }

        /// <summary>
        /// Returns the first resident $FILE_NAME whose IsAlias is false. Otherwise it returns the
        /// last alias seen, or null when there is none. FindPreferredFileName falls back to the
        /// first name instead.
        /// </summary>
        public String DetermineFileName()
        {
            String aliasName = null;
            foreach (NTFSResidentTransport t in __ResidentTransports)
            {
                if (t.Type == ATTR_TYPES.AT_FILE_NAME)
                {
                    NTFSFileNameAttr nameAttr = new NTFSFileNameAttr(t.Segment, t.Offset + t.ValueOffset, t.ValueLength, 0);                                        
                    if (!nameAttr.IsAlias)
                        return nameAttr.FileName;

                    aliasName = nameAttr.FileName;
                }
            }

            return aliasName;
        }

        /// <summary>
        /// Searches only non-resident attributes for the $DATA attribute with an empty Name that
        /// starts at VCN 0, and returns the Tag of its first extent when that extent is at VCN 0.
        /// Records with an attribute list are skipped. UInt64.MaxValue means nothing was found.
        /// </summary>
        public UInt64 DetermineDataStartCluster()
        {
            if (!HasAttrLists && __NonResidentTransports.Count > 0)
            {
                foreach (NTFSNonResidentTransport ntr in __NonResidentTransports)
                {
                    if (ntr.Type == ATTR_TYPES.AT_DATA && ntr.Name == "" && ntr.LowestVCN == 0)
                    {
                        Extent e = ntr.Extents[0];
                        if (e.VCN == 0)
                            return e.Tag;
                    }
                }

                return UInt64.MaxValue;
            }

            return UInt64.MaxValue;
        }        
        
        /// <summary>
        /// Same search as DetermineDataStartCluster, but for the $INDEX_ALLOCATION attribute named
        /// $I30, again returning UInt64.MaxValue when nothing is found.
        /// </summary>
        public UInt64 DetermineINDXStartCluster()
        {
            if (!HasAttrLists && __NonResidentTransports.Count > 0)
            {
                foreach (NTFSNonResidentTransport ntr in __NonResidentTransports)
                {
                    if (ntr.Type == ATTR_TYPES.AT_INDEX_ALLOCATION && ntr.Name == "$I30" && ntr.LowestVCN == 0)
                    {
                        Extent e = ntr.Extents[0];
                        if (e.VCN == 0)
                            return e.Tag;
                    }
                }

                return UInt64.MaxValue;
            }

            return UInt64.MaxValue;
        }

        public ulong Tag
        {
            get { return __Tag; }
            set { __Tag = value; }
        }

        /// <summary>
        /// Non-resident attributes are searched first, so when both kinds carry the name, the
        /// non-resident one wins. Returns null when none matches.
        /// </summary>
        public NTFSTransport DataAttrForName(String Name)
        {
            foreach (NTFSNonResidentTransport x in __NonResidentTransports)
            {
                if (x.Type == ATTR_TYPES.AT_DATA && x.Name == Name)
                {
                    return x;
                }
            }

            foreach (NTFSResidentTransport x in __ResidentTransports)
            {
                if (x.Type == ATTR_TYPES.AT_DATA && x.Name == Name)
                {
                    return x;
                }
            }

            return null;
        }

        public Boolean HasDataAttrs()
        {
            foreach (NTFSResidentTransport x in __ResidentTransports)
            {
                if (x.Type == ATTR_TYPES.AT_DATA)
                    return true;
            }

            foreach (NTFSNonResidentTransport x in __NonResidentTransports)
            {
                if (x.Type == ATTR_TYPES.AT_DATA)
                    return true;
            }


            return false;
        }

        /// <summary>
        /// Lazy: each view is built only as the caller advances, so NTFSFileNameAttr errors surface
        /// during enumeration. These views carry MFTRef, while DetermineFileName passes 0.
        /// </summary>
        public IEnumerable<NTFSFileNameAttr> EnumFileNames()
        {
            foreach (var x in __ResidentTransports)
            {
                if (x.Type == ATTR_TYPES.AT_FILE_NAME)
                {
                    yield return new NTFSFileNameAttr(Segment, x.Offset + x.ValueOffset, x.ValueLength, MFTRef);
                }
            }
        }

        public IEnumerable<NTFSIndexRootAttr> EnumIndexRoots()
        {
            foreach (var x in __ResidentTransports)
            {
                if (x.Type == ATTR_TYPES.AT_INDEX_ROOT)
                {
                    yield return new NTFSIndexRootAttr(Segment, x.Offset + x.ValueOffset, x.ValueLength, x);
                }
            }
        }

        public IEnumerable<NTFSIndexBlockAttr> EnumIndexBlocks()
        {
            foreach (var x in __NonResidentTransports)
            {
                if (x.Type == ATTR_TYPES.AT_INDEX_ALLOCATION)
                {
                    yield return new NTFSIndexBlockAttr(x);
                }
            }

        }

        /// <summary>
        /// Makes two passes over EnumFileNames: first a non-alias name, then the first name of any
        /// kind, then null.
        /// </summary>
        public NTFSFileNameAttr FindPreferredFileName()
        {
            foreach (NTFSFileNameAttr fn in EnumFileNames())
            {
                if (!fn.IsAlias)
                    return fn;
            }

            foreach (NTFSFileNameAttr fn in EnumFileNames())
            {
                return fn;
            }

            return null;
        }

        
    }
}
