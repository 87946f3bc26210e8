namespace NetFSTools
{
    /// <summary>
    /// A file (or a piece of file data) found in a file system block, as the provider recovers it.
    /// </summary>
    public class FSFileItem : FSItem
    {
        public FSFileItem(string Name, string StreamName, ulong FSDependedTag, ulong SizeValue, object RecoverInformation)
        {
            this.Name = Name;
            this.StreamName = StreamName;
            this.FSDependedTag = FSDependedTag;
            this.SizeValue = SizeValue;
            this.RecoverInformation = RecoverInformation;
        }

        public string Name { get; }

        /// <summary>
        /// "" for the default data stream.
        /// </summary>
        public string StreamName { get; }

        /// <summary>
        /// Where the provider finds the item (for NTFS, the disk sector of its MFT record).
        /// </summary>
        public ulong FSDependedTag { get; }

        /// <summary>
        /// Data size in bytes.
        /// </summary>
        public ulong SizeValue { get; }

        public object RecoverInformation { get; }

        public bool IsUserSelected { get; set; }
    }
}
