namespace Communication.Tcp
{
    /// <summary>
    /// Packet header: 4 bytes of payload length and 1 checksum byte. Equality is by value
    /// (ValueType.Equals), so a zero length with a zero sum equals <see cref="Empty"/>.
    /// </summary>
    internal struct TcpPacketHeader
    {
        /// <summary>
        /// Header size on the wire
        /// </summary>
        public const int Size = 5;

        /// <summary>
        /// "No header yet"
        /// </summary>
        public static readonly TcpPacketHeader Empty = new TcpPacketHeader();

        private readonly int __Length;

        private readonly byte __Checksum;

        public TcpPacketHeader(int length, byte checksum)
        {
            __Length = length;
            __Checksum = checksum;
        }

        /// <summary>
        /// Payload length
        /// </summary>
        public int Length {
            get { return __Length; }
        }

        /// <summary>
        /// One-byte sum of the payload
        /// </summary>
        public byte Checksum {
            get { return __Checksum; }
        }
    }
}
