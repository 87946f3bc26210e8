namespace Communication.Tcp
{
    /// <summary>
    /// Error of the TCP link: connection, framing or checksum.
    /// </summary>
    public class TcpCommunicationException : CommunicationException
    {
        public TcpCommunicationException(string message)
            : base(message)
        {
        }
    }
}
