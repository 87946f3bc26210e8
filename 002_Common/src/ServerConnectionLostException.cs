/*
 * An exception type that carries a message and an optional inner exception and adds nothing else
 * to Exception.
 */
using System;

namespace Common
{
    public class ServerConnectionLostException : Exception
    {
        public ServerConnectionLostException()
        {
        }

        public ServerConnectionLostException(string message)
            : base(message)
        {
        }

        public ServerConnectionLostException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
