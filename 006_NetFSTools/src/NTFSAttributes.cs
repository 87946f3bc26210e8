using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Common;

namespace NetFSTools
{
	#region NTFSFileNameAttr
	/// <summary>
	/// A FILE_NAME attribute value, with the MFT reference of the file it names
	/// </summary>
	public class NTFSFileNameAttr : IFileNameInfo
	{
		private string __FileName;
		private byte __NameType;
		private ulong __MFTRef;

		/// <summary>
		/// Parses the FILE_NAME value at Offset of Seg: the name length in characters is at 0x40,
		/// the name type at 0x41 and the UTF-16 name at 0x42.
		/// </summary>
		/// <param name="Seg">Segment holding the value</param>
		/// <param name="Offset">Offset of the value in the segment</param>
		/// <param name="Length">Length of the value</param>
		/// <param name="MFTRef">MFT reference of the named file</param>
		public NTFSFileNameAttr(Segment Seg, uint Offset, uint Length, ulong MFTRef)
		{
			if (Length < 0x42 || (ulong)Offset + Length > Seg.Size)
				throw new NTFSException("Invalid file name attribute length: " + Length);
			byte NameLength = Marshal.ReadByte(Seg.Data, (int)Offset + 0x40);
			if (0x42 + NameLength * 2 > Length)
				throw new NTFSException("Invalid file name length: " + NameLength);
			__NameType = Marshal.ReadByte(Seg.Data, (int)Offset + 0x41);
			__FileName = Marshal.PtrToStringUni((IntPtr)(Seg.Data.ToInt64() + Offset + 0x42), NameLength);
			__MFTRef = MFTRef;
		}

		public string FileName
		{
			get { return __FileName; }
		}

		/// <summary>
		/// True for a DOS 8.3 alias (name type 2)
		/// </summary>
		public bool IsAlias
		{
			get { return __NameType == 2; }
		}

		/// <summary>
		/// MFT reference of the named file
		/// </summary>
		public ulong MFTRef
		{
			get { return __MFTRef; }
		}
	}
	#endregion

	#region NTFSStdInfoAttr
	/// <summary>
	/// A STANDARD_INFORMATION attribute value
	/// </summary>
	public class NTFSStdInfoAttr
	{
		public NTFSStdInfoAttr(Segment Seg, uint Offset, uint Length)
		{
		}
	}
	#endregion

	#region NTFSAttrListEntry
	/// <summary>
	/// One ATTR_LIST_ENTRY of an attribute list
	/// </summary>
	public class NTFSAttrListEntry
	{
		private ATTR_TYPES __Type;
		private string __Name;
		private ulong __LowestVCN;
		private ulong __MFTReference;

		/// <summary>
		/// Parses the entry at Offset of Seg: type at 0x00, length at 0x04, name length and
		/// offset at 0x06/0x07, lowest VCN at 0x08 and the MFT reference at 0x10.
		/// </summary>
		public NTFSAttrListEntry(Segment Seg, uint Offset)
		{
			IntPtr p = Seg.Data;
			ushort Length = (ushort)Marshal.ReadInt16(p, (int)Offset + 4);
			byte NameLength = Marshal.ReadByte(p, (int)Offset + 6);
			byte NameOffset = Marshal.ReadByte(p, (int)Offset + 7);
			if (Length < 0x1A || (ulong)Offset + Length > Seg.Size || NameOffset + NameLength * 2 > Length)
				throw new NTFSException("Invalid attribute list entry at offset " + Offset);
			__Type = (ATTR_TYPES)Marshal.ReadInt32(p, (int)Offset);
			__Name = Marshal.PtrToStringUni((IntPtr)(p.ToInt64() + Offset + NameOffset), NameLength);
			__LowestVCN = (ulong)Marshal.ReadInt64(p, (int)Offset + 8);
			__MFTReference = (ulong)Marshal.ReadInt64(p, (int)Offset + 0x10);
		}

		public ATTR_TYPES Type { get { return __Type; } }
		public string Name { get { return __Name; } }
		public ulong LowestVCN { get { return __LowestVCN; } }
		public ulong MFTReference { get { return __MFTReference; } }
	}
	#endregion

	#region NTFSAttrListAttr
	/// <summary>
	/// An ATTRIBUTE_LIST value: consecutive ATTR_LIST_ENTRY records
	/// </summary>
	public class NTFSAttrListAttr : IEnumerable<NTFSAttrListEntry>
	{
		private Segment __Data;

		/// <summary>
		/// Reads the list from Length bytes at Offset of Space
		/// </summary>
		public NTFSAttrListAttr(ILinearSpace Space, uint Offset, uint Length)
		{
			__Data = new Segment(Length);
			Space.ReadData(Offset, Length, __Data);
		}

		/// <summary>
		/// Steps through the entries by their lengths, stopping at the end or at a zero length
		/// </summary>
		public IEnumerator<NTFSAttrListEntry> GetEnumerator()
		{
			uint Pos = 0;
			while ((ulong)Pos + 0x1A <= __Data.Size)
			{
				ushort Length = (ushort)Marshal.ReadInt16(__Data.Data, (int)Pos + 4);
				if (Length == 0)
					yield break;
				yield return new NTFSAttrListEntry(__Data, Pos);
				Pos += Length;
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
	#endregion
}
