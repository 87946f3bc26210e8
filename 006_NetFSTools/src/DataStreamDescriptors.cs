/*
 * Describes NTFS data streams by name and size in two forms. A small stream holds its bytes in a
 * Segment. A big stream is assembled from one or more NTFSNonResidentTransport pieces, whose
 * extents are merged into a single ExtentList and which may carry a compression unit.
 */
using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Base data stream descriptor
    /// Splits to small and big data streams
    /// </summary>
    public abstract class NTFSDataStreamDescriptor
    {
        private string __Name;
        public abstract ulong Size { get;}

        public NTFSDataStreamDescriptor()
        {
            __Name = "";
        }

        public NTFSDataStreamDescriptor(string AName)
        {
            __Name = AName;
        }

        public string Name
        {
            get
            {
                return __Name;
            }
        }

    }

    /// <summary>
    /// Small data stream descriptor
    /// </summary>
    public class NTFSSmallDataStreamDescriptor : NTFSDataStreamDescriptor
    {
        private Segment __Segment;
        
        /// <summary>
        /// When CloneSegment is true, the descriptor keeps Seg.Clone() rather than Seg itself.
        /// </summary>
        public NTFSSmallDataStreamDescriptor(string Name, Segment Seg, bool CloneSegment) : base(Name)
        {
            if (CloneSegment)
                __Segment = (Segment)Seg.Clone();
            else
                __Segment = Seg;
        }

        public Segment Segment
        {
            get
            {
                return __Segment;
            }
        }

        public override ulong Size
        {
            get
            {
                return __Segment.Size;
            }
        }
        
    }

    /// <summary>
    /// Big data stream descriptors
    /// </summary>
    public class NTFSBigDataStreamDescriptor : NTFSDataStreamDescriptor
    {

        private List<NTFSNonResidentTransport> __Transports = new List<NTFSNonResidentTransport>();
        private ExtentList __ExtentList;
        /// <summary>
        /// Largest DataSize among the added transports; 0 until one is added.
        /// </summary>
        private ulong __Size;

        private bool __IsCompressed;
        private byte __CompressionUnit;

        public NTFSBigDataStreamDescriptor(string Name) : base(Name)
        {
            
        }

        /// <summary>
        /// If the extent list has already been built, it is extended at once so it stays in step
        /// with __Transports; otherwise the getter builds it later from every transport. Size
        /// becomes the largest DataSize seen, so transports of 0 and 8,192 bytes give 8,192.
        /// </summary>
        public void ExtendWithTransport(NTFSNonResidentTransport transport)
        {
            if (__ExtentList != null)
            {
                __ExtentList.Extend(transport.Extents);
            }

            __Transports.Add(transport);
            if (transport.DataSize > __Size)
                __Size = transport.DataSize;
        }

        /// <summary>
        /// A zero unit is rejected. Once the stream is marked compressed, a different unit throws,
        /// while repeating the same unit is accepted.
        /// </summary>
        public void MarkAsCompressed(byte ACompressionUnit)
        {
            if (__IsCompressed && __CompressionUnit != ACompressionUnit)
                throw new NTFSException("Internal error: different compression units for same compressed block");
            if (ACompressionUnit == 0)
                throw new NTFSException("Invalid compression unit value");
            
            __IsCompressed = true;
            __CompressionUnit = ACompressionUnit;
        }

        /// <summary>
        /// Built on first access by extending an empty list with each transport's extents, in the
        /// order the transports were added, and then cached.
        /// </summary>
        public ExtentList ExtentList
        {
            get
            {
                if (__ExtentList != null)
                    return __ExtentList;
                else
                {
                    __ExtentList = new ExtentList();
                    foreach (NTFSNonResidentTransport t in __Transports)
                        __ExtentList.Extend(t.Extents);
                    return __ExtentList;
                }
            }
        }

        public override ulong Size
        {
            get { return __Size; }
        }


        public bool IsCompressed
        {
            get
            {
                return __IsCompressed;
            }
        }

        public byte CompressionUnit
        {
            get
            {
                return __CompressionUnit;
            }
        }
    }
}
