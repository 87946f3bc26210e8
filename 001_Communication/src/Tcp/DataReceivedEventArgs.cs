using System;

namespace Communication.Tcp
{
    /// <summary>
    /// Carries the payload of a received message.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        private readonly byte[] __Data;

        public DataReceivedEventArgs(byte[] data)
        {
            __Data = data;
        }

        /// <summary>
        /// Received payload
        /// </summary>
        public byte[] Data {
            get { return __Data; }
        }
    }
}
