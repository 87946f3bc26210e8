using System;
using System.Diagnostics;

namespace Communication
{
	/// <summary>
	/// Represents command packet of user-defined command
	/// </summary>
	[DebuggerDisplay("Name = {CommandName}, IsException = {IsException}, Parameters = {Parameters.Length}")]
	public sealed class CommandPacket
	{
		/// <summary>
		/// Unique command name
		/// </summary>
		private readonly string __CommandName;

		/// <summary>
		/// Controller index
		/// </summary>
		private readonly byte __ControllerIndex;

		/// <summary>
		/// Channel on controller
		/// </summary>
		private readonly byte __ChannelIndex;

		/// <summary>
		/// Device on channell
		/// </summary>
		private readonly byte __DeviceIndex;

		/// <summary>
		/// Command parameters
		/// </summary>
		private readonly object[] __Parameters;

		/// <summary>
		/// True if package contains exception
		/// </summary>
		private readonly bool __IsException;

		/// <summary>
		/// Copies the command name and exception flag from an existing packet but takes new
		/// addressing and parameters.
		/// </summary>
		public CommandPacket(CommandPacket commandPacket, byte controllerIndex, byte channelIndex, byte deviceIndex, params object[] parameters)
			: this(commandPacket.CommandName, controllerIndex, channelIndex, deviceIndex, commandPacket.IsException, parameters)
		{
			// This check runs only after the chained constructor has already read
			// commandPacket.CommandName, so a null argument surfaces as a NullReferenceException
			// first.
			if (commandPacket == null)
				throw new ArgumentNullException("commandPacket");
		}

		/// <summary>
		/// Creates command packet with specified command name and no parameters
		/// </summary>
		public CommandPacket(string commandName)
			: this(commandName, 0, 0, 0, false, new object[0])
		{
		}

		/// <summary>
		/// Creates command packet with specified command name and parameters
		/// </summary>
		public CommandPacket(string commandName, object[] parameters)
			: this(commandName, 0, 0, 0, false, parameters)
		{
		}

		/// <summary>
		/// Creates command packet with specified command name and no parameters
		/// </summary>
		public CommandPacket(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex)
			: this(commandName, controllerIndex, channelIndex, deviceIndex, false, new object[0])
		{
		}

		/// <summary>
		/// Creates packet with specified command name and parameters
		/// </summary>
		/// <param name="commandName">Unique command name</param>
		/// <param name="parameters">Command parameters</param>
		/// <param name="isException">True if package contains exception</param>
		public CommandPacket(string commandName, byte controllerIndex, byte channelIndex, byte deviceIndex, bool isException, object[] parameters)
		{
			// Every packet carries a non-empty name; all other constructors funnel through here,
			// so the rule holds for every instance.
			if (string.IsNullOrEmpty(commandName))
				throw new ArgumentException(null, "commandName");

			// Parameters is never null, so Equals and the debugger display can read
			// Parameters.Length without a check; an empty array means no parameters.
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			__CommandName = commandName;
			__IsException = isException;
			__Parameters = parameters;
			__ControllerIndex = controllerIndex;
			__ChannelIndex = channelIndex;
			__DeviceIndex = deviceIndex;

		}

		/// <summary>
		/// Controller index
		/// </summary>
		public byte ControllerIndex
		{
			get { return __ControllerIndex; }
		}

		/// <summary>
		/// Channel on controller
		/// </summary>
		public byte ChannelIndex
		{
			get { return __ChannelIndex; }
		}

		/// <summary>
		/// Device on channel
		/// </summary>
		public byte DeviceIndex
		{
			get { return __DeviceIndex; }
		}

		/// <summary>
		/// Command unique name
		/// </summary>
		public string CommandName
		{
			get { return __CommandName; }
		}


		/// <summary>
		/// Command parameters
		/// </summary>
		public object[] Parameters
		{
			get { return __Parameters; }
		}

		/// <summary>
		/// True if package contains exception
		/// </summary>
		public bool IsException
		{
			get { return __IsException; }
		}

		/// <summary>
		/// Equality compares name, parameters element by element, and the exception flag;
		/// controller, channel and device indices are ignored. GetHashCode is not overridden, so
		/// equal packets may hash differently.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			CommandPacket comPacket = obj as CommandPacket;
			if (comPacket == null)
				return false;

			if (!(__CommandName == null ? comPacket.__CommandName == null : __CommandName.Equals(comPacket.__CommandName)))
				return false;

			if (__Parameters.Length != comPacket.__Parameters.Length)
				return false;

			for (int i = 0; i < __Parameters.Length; i++)
			{
				object param1 = __Parameters[i];
				object param2 = comPacket.__Parameters[i];

				// object.Equals compares each parameter by its own Equals, so two array parameters
				// with the same contents still count as different.
				if (!object.Equals(param1, param2))
					return false;

			}

			if (__IsException != comPacket.__IsException)
				return false;

			return true;
		}
	}
}
