/*
 * Recognises recovered data by content and name, and rebuilds NTFS file contents for recovery.
 * Each signature validator compares a constant at a fixed offset in the buffer and claims file
 * names by extension. The NTFS validators check an INDX or MFT record's magic and the 8-byte
 * alignment of its header fields, then store an identifying value in TagValue. MFTRecordValidator
 * also parses an MFT entry from a scan buffer and picks a preferred validator from
 * Context.Validators. NTFSProvider.PrepareRecoverContext gathers data-bulk items and tries to open
 * the MFT once; GetFileSpace then uses that context to return the resident bytes or a linearized,
 * extent-mapped cluster space.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools  {
    /// <summary>
    // Validator classes for many files types.
    /// </summary>

    [Serializable]
    public class EXEValidator: BaseFileSignatureValidator {

        public EXEValidator(): base() {
        }

        /// <summary>
        /// Deserialization constructor: info and context are never read, so a deserialized
        /// validator is the same as a new one. Every validator in this namespace repeats this
        /// pattern.
        /// </summary>
        public EXEValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        /// <summary>
        /// Reads the first two bytes of the segment as a 16-bit value in machine byte order and
        /// compares it with one constant. A match gives LooksLike, anything else gives Invalid.
        /// TagValue and Context are left untouched, and no other header field is checked.
        /// </summary>
        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            ushort magic = (ushort)Marshal.ReadInt16(Data.Data);
            if (magic == 0x5A4D) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }

        /// <summary>
        /// ToLower makes the comparison case-insensitive, so "A.DLL" matches.
        /// GetFileBaseInformation calls this on each signature validator in list order and takes
        /// the first that returns true, so two validators claiming one extension resolve by their
        /// position in Context.Validators.
        /// </summary>
        public override bool CheckFileNameExtension(string FileName) {
            string lowname = FileName.ToLower();
            return lowname.EndsWith(".exe") || lowname.EndsWith(".sys") || lowname.EndsWith(".dll") ||
                lowname.EndsWith(".ocx");
        }
    }

    [Serializable]
    public class JpegValidator: BaseFileSignatureValidator {
        public JpegValidator(): base() {
        }

        public JpegValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            // The 32-bit value is read at offset 6, not at the start, so the segment must hold at
            // least 10 bytes.
            uint magic = (uint)Marshal.ReadInt32(Data.Data, 6);
            if (magic == 0x4649464A) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string FileName) {
            string lowname = FileName.ToLower();
            // Both spellings of the extension are accepted.
            return lowname.EndsWith(".jpg") || lowname.EndsWith(".jpeg");
        }
    }

    [Serializable]
    public class GifValidator: BaseFileSignatureValidator {
        public GifValidator(): base() {
        }

        public GifValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            // The whole 32-bit value at offset 0 must equal the constant, so exactly the first
            // four bytes are compared.
            uint magic = (uint)Marshal.ReadInt32(Data.Data, 0);
            if (magic == 0x38464947) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string FileName) {
            string lowname = FileName.ToLower();
            return lowname.EndsWith(".gif");
        }
    }

    [Serializable]
    public class RarValidator: BaseFileSignatureValidator {
        public RarValidator(): base() {
        }

        public RarValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            // ReadInt32 without an offset reads at offset 0, the same as the explicit 0 used by
            // other validators.
            uint magic = (uint)Marshal.ReadInt32(Data.Data);
            if (magic == 0x21726152) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string FileName) {
            string lowname = FileName.ToLower();
            return lowname.EndsWith(".rar");
        }
    }

    [Serializable]
    public class ZipValidator: BaseFileSignatureValidator {
        public ZipValidator(): base() {
        }

        public ZipValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            // Only two bytes are compared, so this check is looser than the four-byte ones.
            ushort magic = (ushort)Marshal.ReadInt16(Data.Data);
            if (magic == 0x4B50) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string FileName) {
            string lowname = FileName.ToLower();
            return lowname.EndsWith(".zip");
        }
    }

    [Serializable]
    public class BmpValidator: BaseFileSignatureValidator {
        public BmpValidator(): base() {
        }

        public BmpValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            // Like the ZIP check, only a 16-bit value at offset 0 is compared.
            ushort magic = (ushort)Marshal.ReadInt16(Data.Data);
            if (magic == 0x4D42) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string FileName) {
            string lowname = FileName.ToLower();
            return lowname.EndsWith(".bmp");
        }
    }

    [Serializable]
    public class DocXlsValidator: BaseFileSignatureValidator {
        public DocXlsValidator(): base() {
        }

        public DocXlsValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            // One constant serves both extensions, so this check cannot tell a .doc from an .xls;
            // only the file name can.
            uint magic = (uint)Marshal.ReadInt32(Data.Data, 0);
            if (magic == 0xE011CFD0) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }

        public override bool CheckFileNameExtension(string FileName) {
            string lowname = FileName.ToLower();
            return lowname.EndsWith(".doc") || lowname.EndsWith(".xls");
        }
    }

    [Serializable]
    public class LibValidator: BaseFileSignatureValidator {
        public LibValidator(): base() {
        }

        public LibValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override bool CheckFileNameExtension(string FileName) {
            // Same extension rule as the other validators, with ToLower applied inline.
            return FileName.ToLower().EndsWith(".lib");
        }

        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            // A four-byte match at offset 0 gives LooksLike; there is no further structure check.
            uint magic = (uint)Marshal.ReadInt32(Data.Data, 0);
            if (magic == 0x72613C21) {
                return EStructureValidationStatus.LooksLike;
            }
            return EStructureValidationStatus.Invalid;
        }
    }

    [Serializable]
    public class INDXRecordValidator: DirectoryValidator {
        public INDXRecordValidator(): base() {
        }

        public INDXRecordValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureClass Class {
            get {
                return EStructureClass.NTFS;
            }
        }

        public override EStructureComplexity Complexity {
            get {
                return EStructureComplexity.Hard;
            }
        }

        /// <summary>
        /// The checks run in order, and the first failure returns Invalid: the magic, then the
        /// 32-bit fields at 0x18, 0x1C and 0x20 must each have their low three bits clear. For
        /// example, 0x28 passes and 0x2A fails. TagValue is written only after every check passes,
        /// so an Invalid result leaves the caller's TagValue as it was.
        /// </summary>
        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            NTFS_RECORD_TYPES magic = (NTFS_RECORD_TYPES)Marshal.ReadInt32(Data.Data);
            if (magic != NTFS_RECORD_TYPES.magic_INDX) {
                return EStructureValidationStatus.Invalid;
            }
            uint entries_offset = (uint)Marshal.ReadInt32(Data.Data, 0x18);
            if ((entries_offset & 7) != 0) {
                return EStructureValidationStatus.Invalid;
            }
            uint index_length = (uint)Marshal.ReadInt32(Data.Data, 0x1c);
            if ((index_length & 7) != 0) {
                return EStructureValidationStatus.Invalid;
            }
            uint allocated_size = (uint)Marshal.ReadInt32(Data.Data, 0x20);
            if ((allocated_size & 7) != 0) {
                return EStructureValidationStatus.Invalid;
            }
            TagValue = (uint)Marshal.ReadInt16(Data.Data, 6); // VCN
            return EStructureValidationStatus.LooksLike;
        }
    }

    [Serializable]
    public class MFTRecordValidator: FSStructureValidator, IFileInformationProvider {
        public MFTRecordValidator(): base() {
        }

        public MFTRecordValidator(SerializationInfo info, StreamingContext context) : base() {
        }

        public override EStructureClass Class {
            get {
                return EStructureClass.NTFS;
            }
        }

        public override EStructureComplexity Complexity {
            get {
                // NTFS_RECORD_TYPES are uint32, easy to mess them up and need collision detection
                // so it is medium despite validation process is quite straightforward.
                return EStructureComplexity.Medium;
            }
        }

        /// <summary>
        /// Validate accepts an MFT record by its magic and header alignment only; it does not read
        /// the attributes themselves.
        /// </summary>
        public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue) {
            NTFS_RECORD_TYPES magic = (NTFS_RECORD_TYPES)Marshal.ReadInt32(Data.Data);
            if (!NTFSFileEntry.is_valid_mft_magic(magic)) {
                return EStructureValidationStatus.Invalid;
            }
            // Zero and the INDX magic are rejected even though is_valid_mft_magic accepted them,
            // so INDX blocks are left to INDXRecordValidator.
            if (magic == 0 || magic == NTFS_RECORD_TYPES.magic_INDX) {
                return EStructureValidationStatus.Invalid;
            }
            ushort attrs_offset = (ushort)Marshal.ReadInt16(Data.Data, 0x14);
            // The attribute offset must be a multiple of 8.
            if ((attrs_offset & 7) != 0) {
                return EStructureValidationStatus.Invalid;
            }
            uint bytes_in_use = (uint)Marshal.ReadInt32(Data.Data, 0x18);
            // The bytes in use must be a multiple of 8.
            if ((bytes_in_use & 7) != 0) {
                return EStructureValidationStatus.Invalid;
            }
            // TagValue receives the record number at offset 0x2C so that records can be told
            // apart later.
            TagValue = (uint)Marshal.ReadInt32(Data.Data, 0x2C); // MFT record number
            return EStructureValidationStatus.LooksLike;
        }

        // IFileInformationProvider

        public bool GetFileBaseInformation(Segment StructureContainingBuffer,
                                           uint StructureOffset,
                                           FSScannerContext Context,
                                           ref bool IsDirectory,
                                           ref bool IsDeleted,
                                           ref string FileName,
                                           ref ulong FileStartAbsoluteAddress,
                                           ref uint ClusterSize,
                                           ref uint SkipBytes,
                                           ref int PreferredValidatorIndex) {
            // Returns false only when the default-size entry does not fit in the buffer or parsing
            // throws. Otherwise it returns true even when the entry is deleted, its cluster size
            // is unknown or it has no name; in those cases the outputs after the failed step keep
            // the caller's values.
            IList<FSStructureValidator> Validators = Context.Validators;
            bool retvalue = false;
            // The whole default-size entry must lie inside the buffer. A structure starting closer
            // to the end than one entry size is rejected without reading.
            if (StructureOffset + CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE <= StructureContainingBuffer.Size) {
                retvalue = true;

                try {
 	                // The entry is copied into the static __StructureSegment, which every call
 	                // reuses, so the Entry built from it reflects only the latest call.
 	                StructureContainingBuffer.ReadData(StructureOffset,
 		                                               CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE,
 		                                               __StructureSegment);
                    NTFSFileEntry Entry = new NTFSFileEntry(__StructureSegment, Context.SectorSize, false, CommonConstants.NTFS_MFT_REF_UNKNOWN);
                    // SkipBytes is set as soon as the entry parses, before any deleted or name
                    // checks, so it is reported even for entries whose other outputs stay unset.
                    SkipBytes = CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;
                    IsDeleted = Entry.IsDeleted;
                    IsDirectory = Entry.IsDirectoryEntry;
                    // Deleted entries report only SkipBytes, IsDeleted and IsDirectory; cluster
                    // size, name, address and validator index are not touched.
                    if (!IsDeleted) {
                        ClusterSize = Entry.DetermineClusterSize();
                        if (ClusterSize != CommonConstants.CLUSTER_SIZE_UNKNOWN) {
                            FileName = Entry.DetermineFileName();
                            if (FileName != null) {
                                if (!IsDirectory) {
                                    // The byte address is the start cluster times the cluster
                                    // size. For example, cluster 100 with 4096-byte clusters gives
                                    // 409600.
                                    FileStartAbsoluteAddress = Entry.DetermineDataStartCluster() * ClusterSize;
                                    // Scans validators in list order and stops at the first
                                    // signature validator accepting the name.
                                    // PreferredValidatorIndex stays unchanged if none matches.
                                    for (int i=0; i != Validators.Count; ++i) {
                                        FSStructureValidator Validator = Validators[i];
                                        if (Validator is BaseFileSignatureValidator) {
                                            BaseFileSignatureValidator SigValidator = (BaseFileSignatureValidator)Validator;
                                            if (SigValidator.CheckFileNameExtension(FileName)) {
                                                PreferredValidatorIndex = i;
                                                break;
                                            }
                                        }
                                    }
                                } else {
                                    // For directories, the address comes from the INDX start
                                    // cluster, and the first INDXRecordValidator in the list
                                    // becomes the preferred validator.
                                    FileStartAbsoluteAddress = Entry.DetermineINDXStartCluster() * ClusterSize;
                                    for (int i=0; i != Validators.Count; ++i) {
                                        FSStructureValidator Validator = Validators[i];
                                        if (Validator is INDXRecordValidator) {
                                            PreferredValidatorIndex = i;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Entry's finalizer is suppressed before returning; the segment it was built
                    // on is the static buffer that later calls reuse.
                    GC.SuppressFinalize(Entry);
                } catch {
                    // Any exception from reading or parsing turns into a false result. Outputs
                    // written before the throw keep their new values.
                    retvalue = false;
                }
            }
            return retvalue;
        }

        /// <summary>
        /// Shared by all instances and calls; sized to one default MFT entry.
        /// </summary>
        internal static Segment __StructureSegment = new Segment(CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
    }

    public class NTFSProvider: FSProvider {

        public NTFSProvider() : base() {
        }

        /// <summary>
        /// Built by PrepareRecoverContext and passed around boxed as object; GetFileSpace unboxes
        /// it. MFTTable is null when the MFT could not be opened, which blocks the refinement path
        /// in __BuildBaseExtentList.
        /// </summary>
        internal struct NTFSRecoverContext {
            public List<FSFileItem> DataBulks;
            public NTFSMFT MFTTable;
        }

        /// <summary>
        /// The entry's start cluster comes from Item.FSDependedTag. With a 1024-byte entry and
        /// 512-byte clusters, two clusters fill a 1024-byte buffer. With 4096-byte clusters the
        /// division gives 0, so one whole cluster is read into a 4096-byte buffer instead. A new
        /// buffer is allocated on each call.
        /// </summary>
        private NTFSFileEntry ReadEntryFor(FSFileItem Item, FileSystemBlock Blk) {
            uint start_cluster = (uint)Item.FSDependedTag;
            uint cluster_size = Blk.DiskSpace.ClusterSize;
            uint clusters_per_entry = CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE / cluster_size;
            uint buffer_size = CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;
            if (clusters_per_entry == 0) {
                buffer_size = cluster_size;
                clusters_per_entry = 1;
            }
            Segment Data = new Segment(buffer_size);
            Blk.DiskSpace.ReadClusters(start_cluster, clusters_per_entry, Data);
            NTFSFileEntry Entry = new NTFSFileEntry(Data, cluster_size, false, CommonConstants.NTFS_MFT_REF_UNKNOWN);
            // Entry.Tag keeps the start cluster the entry was read from.
            Entry.Tag = start_cluster;
            return Entry;
        }

        private NTFSTransport GetDataAttr(NTFSFileEntry E, FSFileItem Item, FileSystemBlock Blk) {
            // Picks the data attribute by Item.StreamName. The result may be resident,
            // non-resident or null, and callers branch on which it is.
            return E.DataAttrForName(Item.StreamName);
        }

        /// <summary>
        /// Reads the entry from disk on each call. Returns extents only for non-resident data and
        /// null for resident or missing data.
        /// </summary>
        public ExtentList GetFileMapping(FSFileItem Item,
                                         FileSystemBlock FSBlock) {
            NTFSFileEntry Entry = ReadEntryFor(Item, FSBlock);
            NTFSTransport dataAttr = GetDataAttr(Entry, Item, FSBlock);
            if (dataAttr is NTFSNonResidentTransport) {
                return (dataAttr as NTFSNonResidentTransport).Extents;
            }
            return null;
        }

        /// <summary>
        /// True only when the list starts at VCN 0, has a single fragment and reaches DataSize. For
        /// example, with 4096-byte clusters and 10000 bytes, HighestVCN 2 gives 12288 ≥ 10000
        /// (full), while HighestVCN 1 gives 8192 (not full). A multi-fragment list is never full
        /// here.
        /// </summary>
        private bool IsExtentListFull(ExtentList E, uint ClusterSize, ulong DataSize) {
            if (E.LowestVCN == 0 &&
                (E.HighestVCN + 1) * ClusterSize >= DataSize &&
                E.FragmentCount == 1) {
                // The list is full
                return true;
            }
            return false;
        }

        /// <summary>
        /// A lazy iterator: the NTFSFile is built only when enumeration starts. It yields the
        /// LowestVCN of every attribute-list entry describing this item's data stream, so one VCN
        /// per stream piece recorded in the attribute lists.
        /// </summary>
        private IEnumerable<ulong> __EnumLowestVCNs(NTFSFileEntry E, FileSystemBlock FSBlk, FSFileItem Item) {

            NTFSFile file = new NTFSFile();
            file.InitializeWithEntry(E, FSBlk.ClusterSpace, true);

            foreach (NTFSAttrListAttr AttrList in file.EnumAttrLists()) {
                foreach (NTFSAttrListEntry ALEntry in AttrList) {
                    if (ALEntry.Type == ATTR_TYPES.AT_DATA && ALEntry.Name == Item.StreamName) {
                        yield return ALEntry.LowestVCN;
                    }
                }
            }
        }

        /// <summary>
        /// Returns BaseExtentList if it already covers the file. Otherwise each known VCN missing
        /// from it is matched against data-bulk items. If every gap has exactly one bulk, their
        /// extents are appended to BaseExtentList in place. If any gap has several bulks, the full
        /// extent list is rebuilt from the MFT. Each failure throws.
        /// </summary>
        private ExtentList __BuildBaseExtentList(List<FSFileItem> DataBulks,
                                                 FileSystemBlock FSBlk,
                                                 FSFileItem Item,
                                                 ExtentList BaseExtentList,
                                                 NTFSFileEntry RelatedEntry,
                                                 NTFSRecoverContext Context) {
            
            if (IsExtentListFull(BaseExtentList, FSBlk.ClusterSpace.ClusterSize, Item.SizeValue)) {
                return BaseExtentList;
            }

            // The size is needed below to compute the cluster count; the full-list test above runs
            // first, so a complete list is returned even without a size.
            if (Item.SizeValue == CommonConstants.UNKNOWN_SIZE) {
                throw new Exception("File " + Item.Name + " cannot be automatually-recovered: size for this file not detected");
            }

            // Ceiling division gives the cluster count: 10000 bytes with 4096-byte clusters gives
            // 2, plus 1 for the remainder, so 3. LastCluster - 1 is then the last VCN.
            ulong LastCluster = Item.SizeValue / FSBlk.ClusterSpace.ClusterSize;
            if ((Item.SizeValue % FSBlk.ClusterSpace.ClusterSize) != 0) {
                LastCluster ++;
            }

            // Prepare data bulks for every VCN in BaseMFTEntry
            // Some bulks can appear several times among base MFT Entry bulks

            List<ulong> VCNs = new List<ulong>();
            foreach (ulong VCN in __EnumLowestVCNs(RelatedEntry, FSBlk, Item)) {
                VCNs.Add(VCN);
            }
            // Sorting matters because each gap's bulk is checked against the next larger VCN.
            VCNs.Sort();

            Dictionary<ulong, List<FSFileItem>> BulksForBase = new Dictionary<ulong, List<FSFileItem>>();
            
            // Check if we have to refine data mapping according to information from base MFT Entry
            bool NeedToRefine = false;

            // For a VCN the base list does not map, a bulk with the same LowestVCN is kept only if
            // it ends right before the next known VCN, or, for the last VCN, at LastCluster - 1.
            // For example, with VCNs 0, 16, 40 and LastCluster 50, a bulk at 16 must end at 39 and
            // one at 40 must end at 49.
            for (int i = 0; i < VCNs.Count; ++ i) {
                ulong vcn = VCNs[i];
                if (BaseExtentList.MappingIndexFor(vcn) < 0) {
                    // part of data, described by known VCN, is missing: prepare some bulks for it.
                    List<FSFileItem> Bulks = new List<FSFileItem>();
                    BulksForBase[vcn] = Bulks;
                    foreach (FSFileItem CheckedItem in DataBulks) {
                        NTFSBlockBuilder.NTFSDataBulkInformation Info = (NTFSBlockBuilder.NTFSDataBulkInformation)CheckedItem.RecoverInformation;
                        if (Info.LowestVCN == vcn) {
                            // We have to prevent doubling some bulks while analysing wrongly-unfragmented files.
                            // That's a special case: complement data-bulks a little bit.
                            if (i < VCNs.Count - 1) {
                                if (Info.HighestVCN == VCNs[i + 1] - 1) {
                                    // Bulk is really complementing chunk of data we know nothing about.
                                    // We'll add it into the list of bulks for this unknown piece.
                                } else {
                                    // This bulk touches chunk which's been described in BaseMFTEntry,
                                    // skip this bulk since it's not complementing...
                                    continue;
                                }
                            } else {
                                if (i == VCNs.Count - 1) {
                                    if (Info.HighestVCN != LastCluster - 1) {
                                        // ExtentLists from base MFT-entries are sorted by
                                        // LowestVCNs and this loop enumerates them in the
                                        // same order: It's that special case again.
                                        continue;
                                    }
                                }
                            }
                            Bulks.Add(CheckedItem);
                        }
                    }
                    // A gap with no matching bulk cannot be filled, so recovery stops.
                    if (Bulks.Count == 0) {
                        throw new Exception("File cannot be completelly recovered: cannot find some file blocks");
                    }
                    // Several candidates for one gap are ambiguous, so the MFT path below decides
                    // instead.
                    if (Bulks.Count > 1) {
                        NeedToRefine = true;
                    }

                }
            }

            if (!NeedToRefine) {
                // We don't have to change anything: incoming list is complete
                // Let's fix it with not-found-in-base data (chunks of file 
                // unknown to BaseMFTEntry) to make it ready for clusterspace production
                foreach (ulong VCN in BulksForBase.Keys) {
                    // Each gap's single bulk is read back from disk, and its extents are appended
                    // to the caller's BaseExtentList object, which is changed in place.
                    List<FSFileItem> bulks = BulksForBase[VCN];
                    if (bulks.Count == 1) {
                        NTFSFileEntry CEntry = ReadEntryFor(bulks[0], FSBlk);
                        NTFSTransport CAttr = GetDataAttr(CEntry, bulks[0], FSBlk);
                        if (CAttr is NTFSNonResidentTransport) {
                            BaseExtentList.Extend((CAttr as NTFSNonResidentTransport).Extents);
                        } else {
                            throw new Exception("Cannot recover file: data attribute read error #1");
                        }
                    }
                }
                return BaseExtentList;
            }

            // We have to look for other MFT entries:
            // Read whole file structure from MFT if possible and 
            // build ExtentList from it.

            if (Context.MFTTable == null) {
                // Resolving ambiguous bulks needs the MFT; without it, recovery throws.
                throw new Exception("File " + Item.Name + " cannot be automatually-recovered: not enough data descriptors");
            }

            NTFSFile file = new NTFSFile();

            NTFSFileEntry mainEntry;
            // When the related entry is an extension record, its base entry is read through
            // BaseMFTRef and becomes the file's starting point.
            if (!RelatedEntry.IsBaseEntry) {
                mainEntry = Context.MFTTable.ReadMFTEntry(RelatedEntry.BaseMFTRef);
                file.InitializeWithEntry(mainEntry, FSBlk.ClusterSpace, false);
            } else {
                file.InitializeWithEntry(RelatedEntry, FSBlk.ClusterSpace, false);
            }
            
            // Every referenced entry not already loaded is read from the MFT and added. Unknown
            // refs are skipped, and base entries read this way are not added.
            foreach (ulong BaseRef in file.MFTRefs) {
                if (BaseRef != CommonConstants.NTFS_MFT_REF_UNKNOWN &&
                    ! file.Entries.ContainsKey(BaseRef)) {
                    NTFSFileEntry BaseEntry = Context.MFTTable.ReadMFTEntry(BaseRef);
                    if (! BaseEntry.IsBaseEntry) {
                        file.InitializeWithEntry(BaseEntry, FSBlk.ClusterSpace, false);
                    }
                }
            }
            // Only a non-resident descriptor whose extent list is full is accepted; any other
            // outcome throws.
            NTFSDataStreamDescriptor Desc = file.DataDescriptorForName(Item.StreamName);
            if (Desc is NTFSBigDataStreamDescriptor) {
                ExtentList IDesc = (Desc as NTFSBigDataStreamDescriptor).ExtentList;
                if (IsExtentListFull(IDesc, FSBlk.ClusterSpace.ClusterSize, Item.SizeValue)) {
                    return IDesc;
                } else {
                    throw new Exception("File " + Item.Name + " cannot be automatually-recovered: not enough system data");
                }
            } else {
                throw new Exception("File " + Item.Name + " cannot be automatually-recovered: internal error");
            }
        }

        public ILinearSpace GetFileSpace(FSFileItem Item,
                                         FileSystemBlock FSBlock,
                                         object RecoverContext) {
            // RecoverContext must be the object returned by PrepareRecoverContext. Unboxing any
            // other type to NTFSRecoverContext throws.
            NTFSRecoverContext Context = (NTFSRecoverContext)RecoverContext;
            List<FSFileItem> DataBulks = Context.DataBulks;

            NTFSFileEntry Entry = ReadEntryFor(Item, FSBlock);
            NTFSTransport dataAttr = GetDataAttr(Entry, Item, FSBlock);
            if (dataAttr is NTFSResidentTransport) {
                NTFSResidentTransport residentData = dataAttr as NTFSResidentTransport;
                // Resident data is returned as a view over the attribute: it starts at the
                // attribute offset plus the value offset (0x98 + 0x18 = 0xB0) and runs for
                // ValueLength bytes.
                return new Segment(
                    residentData.Segment,
                    residentData.Offset + residentData.ValueOffset,
                    residentData.ValueLength);
            } else {
                ExtentList ReadExtents;
                // When the item is itself a data bulk, only its own VCN range is exposed. For
                // example, VCNs 16..39 give a window of 24 clusters, linearized to Item.SizeValue
                // bytes.
                if (Item.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation) {
                    NTFSNonResidentTransport NonResidentAttr = dataAttr as NTFSNonResidentTransport;
                    if (NonResidentAttr == null) {
                        throw new Exception("Internal error: RecoverInformation conflicts with data description attribute.");
                    }
                    ExtentList IReadExtents = NonResidentAttr.Extents;
                    NTFSCompressedSpace BulkCompressedSpace = new NTFSCompressedSpace(FSBlock.ClusterSpace, IReadExtents, CommonConstants.NTFS_DEFAULT_COMPRESSION_UNIT);
                    BoundedClusterSpace BulkBoundedSpace = new BoundedClusterSpace(BulkCompressedSpace, IReadExtents.LowestVCN, IReadExtents.HighestVCN - IReadExtents.LowestVCN + 1);
                    return new ClusterLinearizer(BulkBoundedSpace, Item.SizeValue);
                }
                // A missing data attribute starts from an empty list, so __BuildBaseExtentList
                // must assemble the whole mapping from bulks or the MFT.
                if (dataAttr != null) {
                    ReadExtents = (dataAttr as NTFSNonResidentTransport).Extents;
                } else {
                    ReadExtents = new ExtentList();
                }
                
                ReadExtents = __BuildBaseExtentList(DataBulks, FSBlock, Item, ReadExtents, Entry, Context);

                // The final extents are read through the NTFS compression layer with the default
                // unit, then linearized to Item.SizeValue bytes.
                NTFSCompressedSpace CompressedSpace = new NTFSCompressedSpace(FSBlock.ClusterSpace, ReadExtents, CommonConstants.NTFS_DEFAULT_COMPRESSION_UNIT);
                return new ClusterLinearizer(CompressedSpace, Item.SizeValue);
            }
        }

        //
        //
        // Public methods
        //
        //

        public bool HasFileMapping(FSFileItem Item,
                                   FileSystemBlock FSBlock) {
            // Reads the entry from disk on each call; true only for non-resident data.
            NTFSFileEntry Entry = ReadEntryFor(Item, FSBlock);
            NTFSTransport dataAttr = GetDataAttr(Entry, Item, FSBlock);
            if (dataAttr is NTFSNonResidentTransport) {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Read cluster map of $MFT once
        /// </summary>
        public object PrepareRecoverContext(FileSystemBlock FSBlk, IEnumerable<FSFileItem> FilesToRecover) {
            // Walks every file item of the block once and keeps those carrying data-bulk recover
            // information. It then tries to open the MFT; any failure in that step leaves MFTTable
            // null rather than failing the call.
            NTFSRecoverContext Context = new NTFSRecoverContext();
            Context.DataBulks = new List<FSFileItem>();
            Context.MFTTable = null;
            
            foreach (FSFileItem it in FSBlk.EnumFileItems()) {
                if (it.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation) {
                    Context.DataBulks.Add(it);
                }
            }

            // Create MFTTable instance
            try {
                // Reads the first cluster of the partition. When a cluster exceeds 512 bytes, only
                // the first 512 bytes are kept, as a view over the same buffer.
                Segment BootSector = new Segment(FSBlk.DiskSpace.ClusterSize);
                FSBlk.PartitionSpace.ReadClusters(0, 1, BootSector);
                if (BootSector.Size > 512) {
                    BootSector = new Segment(BootSector, 0, 512);
                }
                NTFSBootSector bootSectorData = null;
                // If the first cluster does not parse as a boot sector, the backup copy in the
                // last sector of the partition is tried instead.
                try {
                    bootSectorData = new NTFSBootSector(BootSector);
                } catch {
                    // If this second parse also throws, the outer handler catches it and MFTTable
                    // stays null.
                    FSBlk.DiskSpace.ReadClusters(
                        (ulong)(FSBlk.PartitionInfo.StartingSector + FSBlk.PartitionInfo.SectorCount - 1), 1, BootSector);
                    bootSectorData = new NTFSBootSector(BootSector);
                }
                // A cluster size that disagrees with the block's cluster space throws here, which
                // also leaves MFTTable null.
                if (bootSectorData.ClusterSize != FSBlk.ClusterSpace.ClusterSize) {
                    throw new Exception("Cluster sizes mismatch: boot_sector=" + bootSectorData.ClusterSize
                                        + " preferred CS=" + FSBlk.ClusterSpace.ClusterSize);
                }
                // The MFT is opened at the cluster number from the boot sector; the mirror cluster
                // number from the boot sector is passed as well.
                Context.MFTTable = new NTFSMFT(FSBlk.ClusterSpace, CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE, bootSectorData.MFTlcn, bootSectorData.MFTMirrLcn, FSBlk.DiskSpace.ClusterSize, false);
            } catch (Exception) {
                // Give up trying to use MFT as a reference to the file cluster map
            }

            // Returned boxed; GetFileSpace expects exactly this struct back.
            return Context;
        }
    }

    /// <summary>
    /// More classes contain "ClusterSpace". That's it
    /// </summary>
    public static class ClusterSpaceHelpers {
        /// <summary>
       /// Run ReadClusters on a byte array.
       /// </summary>
        unsafe public static void ReadClusters(IClusterSpace space, ulong StartCluster, uint ClusterCount, byte[] Destination) {
            // Destination is pinned so the Segment can wrap its address; it is valid only inside
            // this block. A null or empty array throws at &Destination[0], and the array must hold
            // ClusterCount clusters.
            fixed (byte *pBuffer_ = &Destination[0]) {
                Segment template = new Segment((IntPtr)pBuffer_, (uint)Destination.Length);
                try {
                    space.ReadClusters(StartCluster, ClusterCount, template);
                } finally {
                    // The wrapper Segment's finalizer is suppressed even when the read throws,
                    // since the memory belongs to the pinned array.
                    GC.SuppressFinalize(template);
                }
            }
        }
    }
}
