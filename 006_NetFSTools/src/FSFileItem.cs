namespace NetFSTools
{
    /// <summary>
    /// A file (or a piece of file data) found in a file system block, as the provider recovers it.
    /// </summary>
    public class FSFileItem : FSItem
    {
        private string __Name;
        private string __StreamName;
        private ulong __FSDependedTag;
        private ulong __SizeValue;
        private object __RecoverInformation;
        private bool __IsUserSelected;

        public FSFileItem(string Name, string StreamName, ulong FSDependedTag, ulong SizeValue, object RecoverInformation)
        {
            __Name = Name;
            __StreamName = StreamName;
            __FSDependedTag = FSDependedTag;
            __SizeValue = SizeValue;
            __RecoverInformation = RecoverInformation;
        }

        public string Name
        {
            get { return __Name; }
        }

        /// <summary>
        /// "" for the default data stream.
        /// </summary>
        public string StreamName
        {
            get { return __StreamName; }
        }

        /// <summary>
        /// Where the provider finds the item (for NTFS, the disk sector of its MFT record).
        /// </summary>
        public ulong FSDependedTag
        {
            get { return __FSDependedTag; }
        }

        /// <summary>
        /// Data size in bytes.
        /// </summary>
        public ulong SizeValue
        {
            get { return __SizeValue; }
        }

        public object RecoverInformation
        {
            get { return __RecoverInformation; }
        }

        public bool IsUserSelected
        {
            get { return __IsUserSelected; }
            set { __IsUserSelected = value; }
        }
    }
}
