using System;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	#region NTFSNonResidentTransport
	/// <summary>
	/// Represents the Non-Resident Attribute Header and its mapping pairs (run list)
	/// </summary>
	public class NTFSNonResidentTransport : NTFSTransport
	{
		/// <summary>
		/// Tag of a sparse run (VCN_NOTALLOCATED)
		/// </summary>
		private const ulong VCN_NOTALLOCATED = 0xfffffffffffffffe;

		/// <summary>
		/// Constructor for non-resident object
		/// </summary>
		/// <param name="ASegment">Segment of memory where this object lives</param>
		/// <param name="AOffset">Offset in the segment where the attribute record begins</param>
		public NTFSNonResidentTransport(Segment ASegment, uint AOffset)
			: base(ASegment, AOffset)
		{
			// The non-resident fields reach to +0x40, so a resident record is rejected here.
			if (Resident || Length < 0x40)
			{
				throw new NTFSException("Internal parser error");
			}
		}

		public override object ContentDescriptor
		{
			get { return Extents; }
		}

		/// <summary>
		/// First VCN this piece maps
		/// </summary>
		public ulong LowestVCN
		{
			get { return (ulong)Marshal.ReadInt64(Segment.Data, (int)Offset + 0x10); }
		}

		/// <summary>
		/// Last VCN this piece maps (UInt64.MaxValue, i.e. -1, for an empty attribute)
		/// </summary>
		public ulong HighestVCN
		{
			get { return (ulong)Marshal.ReadInt64(Segment.Data, (int)Offset + 0x18); }
		}

		private ushort MappingPairsOffset
		{
			get { return (ushort)Marshal.ReadInt16(Segment.Data, (int)Offset + 0x20); }
		}

		/// <summary>
		/// Log2 of the clusters in a compression unit
		/// </summary>
		public byte CompressionUnit
		{
			get { return Marshal.ReadByte(Segment.Data, (int)Offset + 0x22); }
		}

		public ulong AllocatedSize
		{
			get { return (ulong)Marshal.ReadInt64(Segment.Data, (int)Offset + 0x28); }
		}

		public ulong DataSize
		{
			get { return (ulong)Marshal.ReadInt64(Segment.Data, (int)Offset + 0x30); }
		}

		public bool IsCompressed
		{
			get { return (Flags & ATTR_FLAGS.ATTR_COMPRESSION_MASK) != 0; }
		}

		/// <summary>
		/// Decodes the mapping pairs into extents from LowestVCN on. Each run starts with a header
		/// byte: its low nibble is the size of the run length, its high nibble the size of the
		/// signed LCN delta from the previous run (no delta: a sparse run).
		/// </summary>
		public ExtentList Extents
		{
			get
			{
				ExtentList Result = new ExtentList();
				IntPtr p = Segment.Data;
				uint Pos = Offset + MappingPairsOffset;
				uint End = Offset + Length;
				ulong VCN = LowestVCN;
				long LCN = 0;
				while (Pos < End)
				{
					byte Header = Marshal.ReadByte(p, (int)Pos);
					if (Header == 0)
						break;
					int LengthBytes = Header & 0x0F;
					int DeltaBytes = Header >> 4;
					if (LengthBytes == 0 || LengthBytes > 8 || DeltaBytes > 8 || Pos + 1 + LengthBytes + DeltaBytes > End)
						throw new NTFSException("Invalid mapping pairs at offset " + Pos);

					ulong RunLength = 0;
					for (int i = LengthBytes - 1; i >= 0; i--)
						RunLength = (RunLength << 8) | Marshal.ReadByte(p, (int)Pos + 1 + i);

					ulong Tag = VCN_NOTALLOCATED;
					if (DeltaBytes != 0)
					{
						// The top byte is read signed, so the delta is sign-extended.
						long Delta = (sbyte)Marshal.ReadByte(p, (int)Pos + LengthBytes + DeltaBytes);
						for (int i = DeltaBytes - 2; i >= 0; i--)
							Delta = (Delta << 8) | Marshal.ReadByte(p, (int)Pos + 1 + LengthBytes + i);
						LCN += Delta;
						Tag = (ulong)LCN;
					}
					Result.Add(new Extent(VCN, RunLength, Tag));
					VCN += RunLength;
					Pos += (uint)(1 + LengthBytes + DeltaBytes);
				}
				return Result;
			}
		}
	}
	#endregion
}
