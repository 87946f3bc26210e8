using System;

namespace NetFSTools
{
	/// <summary>
	/// Record numbers of the NTFS system files.
	/// </summary>
	public static class NTFSConsts
	{
		public const ulong NTFS_ENTRY_ROOT_DIRECTORY = 5;
	}
}
