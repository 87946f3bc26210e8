using System;

namespace NetFSTools
{
	public enum EStructureValidationStatus
	{
		Invalid,
		LooksLike,
		Valid
	}

	/// <summary>
	/// Ordered from the cheapest check to the most expensive.
	/// </summary>
	public enum EStructureComplexity
	{
		Simple,
		Medium,
		Hard
	}

	public enum EStructureClass
	{
		FileSignature,
		PartitionFS,
		NTFS
	}

	/// <summary>
	/// A structure a scan found: the scanner sector it starts at, the index of the validator that
	/// recognised it in the context, and the validator's tag value.
	/// </summary>
	[Serializable]
	public struct FSStructure
	{
		private uint __Sector;
		private int __ValidatorIndex;
		private uint __Tag;

		public FSStructure(uint Sector, int ValidatorIndex, uint Tag)
		{
			__Sector = Sector;
			__ValidatorIndex = ValidatorIndex;
			__Tag = Tag;
		}

		public uint Sector
		{
			get { return __Sector; }
		}

		public int ValidatorIndex
		{
			get { return __ValidatorIndex; }
		}

		public uint Tag
		{
			get { return __Tag; }
		}

		public FSStructureValidator GetValidator(FSScannerContext Context)
		{
			return Context.Validators[__ValidatorIndex];
		}
	}

	[Serializable]
	public struct FSDirectorySignatureInfo
	{
		public uint Sector;
		public uint Tag;
	}
}
