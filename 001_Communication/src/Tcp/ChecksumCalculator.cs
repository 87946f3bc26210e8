namespace Communication.Tcp
{
    /// <summary>
    /// Packet checksum: a one-byte simple sum.
    /// </summary>
    internal static class ChecksumCalculator
    {
        /// <summary>
        /// Sum of all bytes modulo 256; 0 for an empty array.
        /// </summary>
        public static byte ProcessSimpleSum(byte[] data)
        {
            byte sum = 0;
            foreach (byte b in data) {
                sum += b;
            }
            return sum;
        }
    }
}
