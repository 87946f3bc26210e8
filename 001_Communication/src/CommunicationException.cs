using System;

namespace Communication
{
	/// <summary>
	/// Error of the communication layer (for example an unmapped class name)
	/// </summary>
	public class CommunicationException : Exception
	{
		public CommunicationException(string message)
			: base(message)
		{
		}
	}
}
