namespace NetFSTools
{
	/// <summary>
	/// FSScanner tests for this type so it can store directory signatures and placements apart from
	/// other structures.
	/// </summary>
	public abstract class DirectoryValidator : FSStructureValidator
	{
		// This empty class is used to distinct DV from FSV
		protected DirectoryValidator()
		{
		}
	}
}
