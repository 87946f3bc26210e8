using System.Collections.Generic;
using Common;

namespace NetFSTools
{
    /// <summary>
    /// Reads the data of the file items of a file system block.
    /// </summary>
    public interface FSProvider
    {
        ILinearSpace GetFileSpace(FSFileItem Item, FileSystemBlock FSBlock, object RecoverContext);

        object PrepareRecoverContext(FileSystemBlock FSBlk, IEnumerable<FSFileItem> FilesToRecover);
    }
}
