using System;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// A validator that can read, from the structure it recognised, where the file it describes starts.
	/// </summary>
	public interface IFileInformationProvider
	{
		bool GetFileBaseInformation(Segment StructureContainingBuffer, uint StructureOffset, FSScannerContext Context,
			ref bool IsDirectory, ref bool IsDeleted, ref string FileName, ref ulong FileStartAbsoluteAddress,
			ref uint ClusterSize, ref uint SkipBytes, ref int PreferredValidatorIndex);
	}
}
