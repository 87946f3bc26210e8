namespace NetFSTools
{
	/// <summary>
	/// How OSFileSpace opens its file or device.
	/// </summary>
	public enum OSFileOpenMode
	{
		omReadOnly,
		omReadWrite
	}
}
