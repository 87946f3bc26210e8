namespace NetFSTools
{
    /// <summary>
    /// A node found in a file system block.
    /// </summary>
    public class FSItem
    {
    }
}
