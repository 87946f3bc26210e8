using System;
using System.Collections.Generic;

namespace NetFSTools
{
	/// <summary>
	/// A run of Length clusters at VCN, stored at cluster Tag of the volume, or sparse when Tag is
	/// 0xFFFFFFFFFFFFFFFE.
	/// </summary>
	public struct Extent
	{
		public ulong VCN;
		public ulong Length;
		public ulong Tag;

		public Extent(ulong VCN, ulong Length, ulong Tag)
		{
			this.VCN = VCN;
			this.Length = Length;
			this.Tag = Tag;
		}
	}

	/// <summary>
	/// Extents kept in VCN order; runs are never merged, so a data run and the sparse run after it
	/// stay two extents.
	/// </summary>
	public class ExtentList
	{
		private List<Extent> __Extents = new List<Extent>();

		public ExtentList()
		{
		}

		/// <summary>
		/// Inserts an extent at its VCN place; one whose VCN is already present is ignored.
		/// </summary>
		public void Add(Extent E)
		{
			int i = __Extents.Count;
			while (i > 0 && __Extents[i - 1].VCN > E.VCN)
				i--;
			if (i > 0 && __Extents[i - 1].VCN == E.VCN)
				return;
			__Extents.Insert(i, E);
		}

		public void Extend(ExtentList Other)
		{
			foreach (Extent E in Other.__Extents)
				Add(E);
		}

		/// <summary>
		/// The index of the extent that holds VCN, or -1.
		/// </summary>
		public int MappingIndexFor(ulong VCN)
		{
			for (int i = 0; i < __Extents.Count; i++)
			{
				if (__Extents[i].VCN <= VCN && VCN - __Extents[i].VCN < __Extents[i].Length)
					return i;
			}
			return -1;
		}

		public Extent this[int Index]
		{
			get { return __Extents[Index]; }
		}

		public int Count
		{
			get { return __Extents.Count; }
		}

		public ulong LowestVCN
		{
			get { return __Extents.Count == 0 ? 0 : __Extents[0].VCN; }
		}

		/// <summary>
		/// The last VCN covered; on an empty list UInt64.MaxValue, so HighestVCN + 1 is 0.
		/// </summary>
		public ulong HighestVCN
		{
			get
			{
				if (__Extents.Count == 0)
					return ulong.MaxValue;
				Extent Last = __Extents[__Extents.Count - 1];
				return Last.VCN + Last.Length - 1;
			}
		}

		/// <summary>
		/// The number of pieces without a VCN gap inside them.
		/// </summary>
		public int FragmentCount
		{
			get
			{
				int Fragments = 0;
				for (int i = 0; i < __Extents.Count; i++)
				{
					if (i == 0 || __Extents[i].VCN != __Extents[i - 1].VCN + __Extents[i - 1].Length)
						Fragments++;
				}
				return Fragments;
			}
		}
	}
}
