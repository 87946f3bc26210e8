/*
 * Gathers the attributes of one file from its base MFT record and from the extension records that
 * its attribute lists name. Initialize parses the base entry, then reads each listed record
 * through the MFT and parses it with InitializeWithEntry, over at most four passes, until every
 * collected reference has a parsed entry. InitializeWithEntry sorts resident and nonresident
 * attributes into lists of names, standard info, attribute lists and index parts, and into a
 * name-keyed table of data streams. Stream descriptors become readable linear spaces in
 * DataStreamDescToLinearSpace, and the stream under the key "" serves as the default one.
 */
using System;
using System.Collections.Generic;

using Common;

namespace NetFSTools
{
	public class NTFSFile : IFSFile
	{
		private List<NTFSFileNameAttr> __FileNames = new List<NTFSFileNameAttr>();
		private List<NTFSStdInfoAttr> __StdInfos = new List<NTFSStdInfoAttr>();
		/// <summary>
		/// Keyed by stream name, so nonresident pieces with the same name join one descriptor.
		/// </summary>
		private Dictionary<string, NTFSDataStreamDescriptor> __StreamDescriptors = new Dictionary<string, NTFSDataStreamDescriptor>();
		/// <summary>
		/// Every parsed record, keyed by its MFTRef; Initialize uses it to tell which referenced
		/// records are already loaded.
		/// </summary>
		private Dictionary<ulong, NTFSFileEntry> __Entries = new Dictionary<ulong, NTFSFileEntry>();
		private List<NTFSIndexRootAttr> __IndexRoots = new List<NTFSIndexRootAttr>();
		private List<NTFSIndexBlockAttr> __IndexBlocks = new List<NTFSIndexBlockAttr>();
		private List<NTFSAttrListAttr> __AttrLists = new List<NTFSAttrListAttr>();
		/// <summary>
		/// The first entry parsed by InitializeWithEntry, whether or not it is a base record.
		/// </summary>
		private NTFSFileEntry __BaseEntry;
		/// <summary>
		/// MFT references taken from all attribute lists, each stored once, in the order found.
		/// </summary>
		private List<ulong> __MFTRefs = new List<ulong>();

		public NTFSFile()
		{
		}

		public void Initialize(NTFSFileEntry Entry, IClusterSpace VolumeSpace, NTFSMFT MFT)
		{
			// Only a base record may start the file; extension records are loaded afterwards from
			// the references it lists.
			if (!Entry.IsBaseEntry)
				throw new NTFSException("NTFSFile initialization error: non base entry initialization");
			InitializeWithEntry(Entry, VolumeSpace, false);
			// Extension records can hold further attribute lists, so a pass may find new
			// references; the loop allows four passes before giving up.
			for (int retryCount = 0; retryCount < 4; ++retryCount)
			{
				if (!IsCompletellyDefined)
				{
					// foreach runs over a copy of MFTRefs, as InitializeWithEntry may add new
					// references during this loop. Any reference it finds is picked up on the next
					// pass instead.
					foreach (UInt64 refID in new List<ulong>(MFTRefs))
					{
						// References that already have a parsed entry, such as the base record's
						// own, are not read again.
						if (!__Entries.ContainsKey(refID))
						{
							NTFSFileEntry mftEntry = MFT.ReadMFTEntry(refID);
							// An extension record must not be a base record, and its base
							// reference must point at this file, compared under NTFS_MFT_REF_MASK
							// so only the masked bits count.
							if (mftEntry.IsBaseEntry || (mftEntry.BaseMFTRef & CommonConstants.NTFS_MFT_REF_MASK) != (Entry.MFTRef & CommonConstants.NTFS_MFT_REF_MASK))
								throw new NTFSException("Cannot initialize file object: some slave MFT records out of date");
							InitializeWithEntry(mftEntry, VolumeSpace, false);
						}
					}
				}
				if (IsCompletellyDefined) break;
			}
			// References are still missing after four passes.
			if (!IsCompletellyDefined)
				throw new NTFSException("internal error: cannot completelly initialize NTFS file");
		}

		public IEnumerable<NTFSAttrListAttr> EnumAttrLists()
		{
			foreach (NTFSAttrListAttr entry in __AttrLists)
			{
				yield return entry;
			}
		}

        public System.Collections.Generic.IEnumerable<NTFSIndexRootAttr> EnumIndexRootsForName(string Name)
        {
            foreach (NTFSIndexRootAttr irAttr in __IndexRoots)
            {
                if (irAttr.Transport.Name == Name)
                    yield return irAttr;
            }
        }

        public System.Collections.Generic.IEnumerable<NTFSIndexBlockAttr> EnumIndexBlocksForName(string Name)
        {
            foreach (NTFSIndexBlockAttr iblkAttr in __IndexBlocks)
            {
                if (iblkAttr.Name == Name)
                    yield return iblkAttr;
            }
        }

		//Propertys
		public Dictionary<string, NTFSDataStreamDescriptor> StreamDescriptors
		{
			get { return __StreamDescriptors; }
		}

		public Dictionary<ulong, NTFSFileEntry> Entries
		{
			get { return __Entries; }
		}

		public NTFSFileEntry BaseEntry
		{
			get { return __BaseEntry; }
		}

		public List<NTFSFileNameAttr> FileNames
		{
			get { return __FileNames; }
		}

		public List<NTFSStdInfoAttr> StdInfos
		{
			get { return __StdInfos; }
		}

		public List<NTFSIndexRootAttr> IndexRoots
		{
			get { return __IndexRoots; }
		}

		public List<NTFSIndexBlockAttr> IndexBlocks
		{
			get { return __IndexBlocks; }
		}

		public ILinearSpace DataStreamDescToLinearSpace(IClusterSpace VolumeSpace, NTFSDataStreamDescriptor desc)
		{
			if (desc is NTFSSmallDataStreamDescriptor)
			{
				// A resident stream's value is already in memory, so its segment is returned
				// directly.
				return (desc as NTFSSmallDataStreamDescriptor).Segment;
			}
			else if (desc is NTFSBigDataStreamDescriptor)
			{
				NTFSBigDataStreamDescriptor bsDesc = (desc as NTFSBigDataStreamDescriptor);

				IClusterSpace cs;
				if (bsDesc.IsCompressed)
				{
					// A nonresident stream is read through its extent list, decoded by compression
					// unit when compressed, and wrapped with the stream's byte size.
					cs = new NTFSCompressedSpace(VolumeSpace, bsDesc.ExtentList, bsDesc.CompressionUnit);
				}
				else
				{
					cs = new MappedClusterSpace(VolumeSpace, bsDesc.ExtentList);
				}
				return new ClusterLinearizer(cs, bsDesc.Size);
			}
			else
			{
				throw new Exception("Internal error: unknown data stream descriptor type - " + desc.GetType().ToString());
			}
		}

		public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space)
		{
			foreach (NTFSDataStreamDescriptor desc in __StreamDescriptors.Values)
			{
				yield return DataStreamDescToLinearSpace(Space, desc);
			}
		}

		public ILinearSpace GetDefaultDataStreamSpace(IClusterSpace Space)
		{
			// Null when no stream is stored under "".
			if (DefaultDataStreamDescriptor == null) return null;
			return DataStreamDescToLinearSpace(Space, DefaultDataStreamDescriptor);
		}

		public long DefaultDataStreamSize(IClusterSpace Space)
		{
			// Zero when there is no default stream; otherwise the descriptor's size, cast to long.
			if (DefaultDataStreamDescriptor == null) return 0;
			return (long) DefaultDataStreamDescriptor.Size;
		}
		
		public int DataStreamCount
		{
			get { return __StreamDescriptors.Count; }
		}

		public IEnumerable<IFileNameInfo> EnumFileNames()
		{
			foreach (NTFSFileNameAttr fNameAttr in __FileNames)
			{
				yield return fNameAttr;
			}
		}

		public bool HasFileName(string FileName)
		{
			foreach (NTFSFileNameAttr fNameAttr in __FileNames)
			{
				if (fNameAttr.FileName == FileName) return true;
			}
			return false;
		}

		public object Descriptor
		{
			get
			{
				// The base record's MFTRef, boxed; null before any entry is parsed.
				if (__BaseEntry != null)
				{
					return __BaseEntry.MFTRef;
				}
				else
				{
					return null;
				}
			}
		}

		public void InitializeWithEntry(NTFSFileEntry Entry, IClusterSpace VolumeSpace, bool FaultTolerant)
		{
			// One base record per file; extension records may be added any number of times.
			if (Entry.IsBaseEntry && __BaseEntry != null)
			{
				throw new NTFSException("Base entry already defined for file object");
			}

			//iterate resident transports
			foreach (NTFSResidentTransport rt in Entry.Residents)
			{
				switch (rt.Type)
				{
					case ATTR_TYPES.AT_FILE_NAME:
						// Each value lies at the attribute's offset plus its value offset inside
						// the record; file names also keep the MFTRef of the record holding them.
						NTFSFileNameAttr fName = new NTFSFileNameAttr(Entry.Segment, rt.Offset + rt.ValueOffset, rt.ValueLength, Entry.MFTRef);
						__FileNames.Add(fName);
						break;
					case ATTR_TYPES.AT_STANDARD_INFORMATION:
						NTFSStdInfoAttr stdInfo = new NTFSStdInfoAttr(Entry.Segment, rt.Offset + rt.ValueOffset, rt.ValueLength);
						__StdInfos.Add(stdInfo);
						break;
					case ATTR_TYPES.AT_ATTRIBUTE_LIST:
						NTFSAttrListAttr entryList = new NTFSAttrListAttr(Entry.Segment, rt.Offset + rt.ValueOffset, rt.ValueLength);
						__AttrLists.Add(entryList);
						foreach (NTFSAttrListEntry entry in entryList)
						{
							// Attribute list entries for the same record count once, so each
							// reference is read once in Initialize.
							if (!__MFTRefs.Contains(entry.MFTReference))
							{
								__MFTRefs.Add(entry.MFTReference);
							}
						}
						break;
					case ATTR_TYPES.AT_DATA:
						NTFSSmallDataStreamDescriptor smDataDesc = new NTFSSmallDataStreamDescriptor(rt.Name, new Segment(Entry.Segment, rt.Offset + rt.ValueOffset, rt.ValueLength), false);
						if (__StreamDescriptors.ContainsKey(rt.Name))
						{
							// In fault-tolerant mode a second stream of the same name is kept
							// under a fresh GUID key rather than dropped; it can then only be
							// reached by enumeration.
							if (!FaultTolerant)
								throw new NTFSException("File descriptor already contains stream with name " + rt.Name);
							else
								__StreamDescriptors[Guid.NewGuid().ToString()] = smDataDesc;
						}
						else
						{
							__StreamDescriptors[rt.Name] = smDataDesc;
						}
						break;
					case ATTR_TYPES.AT_INDEX_ROOT:
						NTFSIndexRootAttr iroot = new NTFSIndexRootAttr(Entry.Segment, rt.Offset + rt.ValueOffset, rt.ValueLength, rt);
						__IndexRoots.Add(iroot);
						break;
				}
			}
			//iterate nonresident transports
			foreach (NTFSNonResidentTransport nrt in Entry.NonResidents)
			{
				switch (nrt.Type)
				{
					case ATTR_TYPES.AT_ATTRIBUTE_LIST:
						try
						{
							// Caps a nonresident attribute list at 262144 bytes before it is
							// mapped and parsed.
							if (nrt.DataSize > 262144)
								throw new NTFSException("Invalid AttrList attribute length: " + nrt.DataSize);
							MappedClusterSpace mcs = new MappedClusterSpace(VolumeSpace, nrt.Extents);
							ClusterLinearizer cllin = new ClusterLinearizer(mcs, nrt.DataSize);
							NTFSAttrListAttr entryList = new NTFSAttrListAttr(cllin, 0, (uint) nrt.DataSize);
							__AttrLists.Add(entryList);
							foreach (NTFSAttrListEntry entry in entryList)
							{
								if (!__MFTRefs.Contains(entry.MFTReference))
								{
									__MFTRefs.Add(entry.MFTReference);
								}
							}
						}
						catch
						{
							// In fault-tolerant mode a bad list is skipped; references added
							// before the failure stay in MFTRefs.
							if (!FaultTolerant)
								throw;
						}
						break;
					case ATTR_TYPES.AT_DATA:
						string dataName = nrt.Name;
						NTFSBigDataStreamDescriptor dataDesc = null;

						if (__StreamDescriptors.ContainsKey(dataName))
						{
							NTFSDataStreamDescriptor desc = __StreamDescriptors[dataName];
							// A nonresident piece whose name belongs to a resident stream
							// conflicts; fault-tolerant mode gives it a GUID name of its own.
							if (!(desc is NTFSBigDataStreamDescriptor))
							{
								if (!FaultTolerant)
									throw new NTFSException(
										"Different data-streams with same name");
								
								dataName = Guid.NewGuid().ToString();
								dataDesc = new NTFSBigDataStreamDescriptor(dataName);
								// Compression is set only when the descriptor is created, from the
								// first piece seen; later pieces just extend it.
								if (nrt.IsCompressed) dataDesc.MarkAsCompressed(nrt.CompressionUnit);
								__StreamDescriptors[dataName] = dataDesc;
							} else
								dataDesc = desc as NTFSBigDataStreamDescriptor;
						}
						else
						{
							dataDesc = new NTFSBigDataStreamDescriptor(dataName);
							if (nrt.IsCompressed) dataDesc.MarkAsCompressed(nrt.CompressionUnit);
							__StreamDescriptors[dataName] = dataDesc;
						}
						// Adds this piece's extents, so a stream split across several records is
						// assembled as they are parsed.
						dataDesc.ExtendWithTransport(nrt);
						break;
					case ATTR_TYPES.AT_INDEX_ALLOCATION:
						NTFSIndexBlockAttr iballoc = new NTFSIndexBlockAttr(nrt);
						__IndexBlocks.Add(iballoc);
						break;
				}
			}
			// Set only once; callers that parse an extension record first would make it the base
			// entry.
			if (__BaseEntry == null)
			{
				__BaseEntry = Entry;
			}
			// Recording the entry marks its reference as loaded for IsCompletellyDefined.
			__Entries[Entry.MFTRef] = Entry;
		}

		public NTFSDataStreamDescriptor DataDescriptorForName(string Name)
		{
			if (__StreamDescriptors.ContainsKey(Name))
			{
				return __StreamDescriptors[Name];
			}
			return null;
		}

		public bool HasDataStreamDescriptor(string Name)
		{
			return __StreamDescriptors.ContainsKey(Name);
		}

		public bool HasDefaultDataStream
		{
			get { return __StreamDescriptors.ContainsKey(""); }
		}

		public NTFSDataStreamDescriptor DefaultDataStreamDescriptor
		{
			get { return DataDescriptorForName(""); }
		}

		public bool IsCompletellyDefined
		{
			get 
			{
				// With a base entry and no attribute-list references, the file counts as complete.
				if (__BaseEntry == null) return false;
				foreach (UInt64 refID in __MFTRefs)
				{
					if (!__Entries.ContainsKey(refID)) return false;
				}
				return true;
			}
		}

		public List<UInt64> MFTRefs
		{
			get
			{
				return __MFTRefs;
			}
		}
	}
}
