using System;
using System.Collections.Generic;

namespace NetFSTools
{
	/// <summary>
	/// A source of MFT records.
	/// </summary>
	public interface IMFTEntryEnumerator
	{
		IEnumerable<NTFSFileEntry> EnumEntries();
	}
}
