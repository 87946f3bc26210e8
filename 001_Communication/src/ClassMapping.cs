using System;
using System.Reflection;
using System.Collections.Generic;

using Logger;

namespace Communication
{
	/// <summary>
	/// Manages the mapping of classes on client and server sides for serialization/deserialization
	/// </summary>
	public static class CommunicationClassMapping
	{
	
		private const string MAPPING_ERROR_MESSAGE = "Error during Communication initialization: name duplication of class mapping";

		public const string ARRAY_BRACKETS = "[]";

		/// <summary>
		/// Assembly that contains types 
		/// </summary>
		private static readonly Assembly __DataAssembly;

		/// <summary>
		/// List of other assemblies that contain types of objects, presented on client side
		/// </summary>
		private static List<Assembly> __OtherAssemblies;

		/// <summary>
		/// Mapping from server side to client
		/// </summary>
		private static List<ClassMapping> __ClassMappings;

        /// <summary>
        /// Simple types list
        /// </summary>
        private static readonly List<string> __SimpleTypes;

        /// <summary>
        /// Loads ATADevices.dll from the application startup folder. If the file is missing, the
        /// type initializer fails, and every later use of this class throws
        /// TypeInitializationException.
        /// </summary>
        static CommunicationClassMapping()
        {
			__DataAssembly = Assembly.LoadFrom(System.Windows.Forms.Application.StartupPath + "\\ATADevices.dll");
            __OtherAssemblies = new List<Assembly>();
            __SimpleTypes = new List<string>();

            // Full CLR names such as "System.Int32" pass through unmapped in both directions, so
            // both sides must use these exact names.
            __SimpleTypes.Add(typeof(string).FullName);
            __SimpleTypes.Add(typeof(char).FullName);
            __SimpleTypes.Add(typeof(Int32).FullName);
            __SimpleTypes.Add(typeof(byte).FullName);
            __SimpleTypes.Add(typeof(sbyte).FullName);
            __SimpleTypes.Add(typeof(Int16).FullName);
            __SimpleTypes.Add(typeof(UInt16).FullName);
            __SimpleTypes.Add(typeof(UInt32).FullName);
            __SimpleTypes.Add(typeof(Int64).FullName);
            __SimpleTypes.Add(typeof(UInt64).FullName);
            __SimpleTypes.Add(typeof(bool).FullName);
            __SimpleTypes.Add(typeof(DateTime).FullName);
            __SimpleTypes.Add(typeof(decimal).FullName);
            __SimpleTypes.Add(typeof(double).FullName);
            __SimpleTypes.Add(typeof(Guid).FullName);
            __SimpleTypes.Add(typeof(float).FullName);
            __SimpleTypes.Add(typeof(TimeSpan).FullName);

            __ClassMappings = new List<ClassMapping>();

			// The first argument is the server name and the second is the client name; some pairs
			// differ by more than case, for example an added "Enums" namespace segment.
			AddClassMapping("ATADevices.ATAStatus", "atadevices.ATAStatus");
			AddClassMapping("ATADevices.Information.ATAControllerInfo", "atadevices.Information.ATAControllerInfo");
			AddClassMapping("ATADevices.Information.ATAChannelInfo", "atadevices.Information.ATAChannelInfo");
			AddClassMapping("ATADevices.Information.ATADeviceInfo", "atadevices.Information.ATADeviceInfo");
			AddClassMapping("ATADevices.ATADeviceLocation", "atadevices.Enums.ATADeviceLocation");
			AddClassMapping("ATADevices.ATAResult", "atadevices.Enums.ATAResult");
			AddClassMapping("ATADevices.ATAIdentifyStatus", "atadevices.Enums.ATAIdentifyStatus");
			AddClassMapping("ATADevices.SCSIResult", "atadevices.Enums.SCSIResult");
			AddClassMapping("ATADevices.PortCommutation", "atadevices.Enums.PortCommutation");

        }

        #region Mapping methods

		/// <summary>
		/// Clears all mapped classes
		/// </summary>
		private static void Clear() {
			__ClassMappings.Clear();
		}

		/// <summary>
		/// Adds class mapping
		/// </summary>
		/// <param name="serverName">Class name on server</param>
		/// <param name="clientName">Class name on client</param>
		private static void AddClassMapping(string serverName, string clientName) {
			// Each name must be unique across both columns. A server name may not equal any
			// existing client name and the reverse, so lookups in either direction stay
			// unambiguous.
			foreach (ClassMapping mapping in __ClassMappings) {
				if (mapping.ServerName == serverName || mapping.ClientName == serverName) {
					throw new InvalidOperationException(MAPPING_ERROR_MESSAGE + " - '" + serverName + "'");
				}


				if (mapping.ClientName == clientName || mapping.ServerName == clientName) {
					throw new InvalidOperationException(MAPPING_ERROR_MESSAGE + " - '" + clientName + "'");
				}
			}

			__ClassMappings.Add(new ClassMapping(serverName, clientName));
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Mapping on server size: gets server classname from client
		/// </summary>
		/// <returns></returns>
		public static string GetServerClassName(string clientClassName) {
			if (string.IsNullOrEmpty(clientClassName))
				throw new ArgumentException(null, "clientClassName");


			string serverClassName = null;

			// Simple types keep their name, but the loop below still runs and a matching mapping
			// would override it.
			if (IsArrayOfSimpleType(clientClassName) || IsSimpleType(clientClassName)) {
				serverClassName = clientClassName;
			}

			foreach (ClassMapping mapping in __ClassMappings) {
				if (mapping.ClientName == clientClassName) {
					serverClassName = mapping.ServerName;
					break;
				}

				// An array of a mapped class is matched by appending "[]" to the mapped name, for
				// example "X[]" maps to "Y[]". Only one array level is handled.
				string forCheckClientArray = mapping.ClientName + ARRAY_BRACKETS;
				if (forCheckClientArray == clientClassName) {
					serverClassName = mapping.ServerName + ARRAY_BRACKETS;
					break;
				}
			}

    

			// Unlike GetClientClassName, an unmapped name throws here instead of returning null.
			if (serverClassName == null) {
				throw new CommunicationException("Class '" + clientClassName + "' is not mapped ");
			}

			return serverClassName;

		}

		/// <summary>
		/// Mapping on client size: gets client classname from server
		/// </summary>
		/// <returns></returns>
		public static string GetClientClassName(string serverClassName) {
			if (string.IsNullOrEmpty(serverClassName))
				throw new ArgumentException(null, "serverClassName");

			string clientClassName = null;


			if (IsArrayOfSimpleType(serverClassName) || IsSimpleType(serverClassName)) {
				clientClassName = serverClassName;
			}
			foreach (ClassMapping mapping in __ClassMappings) {

				if (mapping.ServerName == serverClassName) {
					clientClassName = mapping.ClientName;
					break;
				}

				string forCheckServerArray = mapping.ServerName + ARRAY_BRACKETS;
				if (forCheckServerArray == serverClassName) {
					clientClassName = mapping.ClientName + ARRAY_BRACKETS;
					break;
				}
			}

			// Returns null when the name is neither simple nor mapped; callers must check for
			// null.
			return clientClassName;
		}

		/// <summary>
		/// Checks if such mapping exist 
		/// </summary>
		/// <param name="clientClassName"></param>
		/// <returns></returns>
		public static bool HasClientClassName(string clientClassName)
		{
			if (string.IsNullOrEmpty(clientClassName))
				throw new ArgumentException(null, "clientClassName");
			
		
			if (IsSimpleType(clientClassName) || IsArrayOfSimpleType(clientClassName)) {
				return true;
			}

			foreach (ClassMapping mapping in __ClassMappings) {
				string array = mapping.ClientName + ARRAY_BRACKETS;
				if (mapping.ClientName == clientClassName || array == clientClassName) {
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// Checks if such server mapping exist 
        /// </summary>
        /// <param name="serverClassName"></param>
        /// <returns></returns>
        public static bool HasServerClassName(string serverClassName)
        {
            if (string.IsNullOrEmpty(serverClassName))
                throw new ArgumentException(null, "serverClassName");


            if (IsSimpleType(serverClassName) || IsArrayOfSimpleType(serverClassName))
            {
                return true;
            }
            foreach (ClassMapping mapping in __ClassMappings)
            {
                string array = mapping.ServerName + ARRAY_BRACKETS;
                if (mapping.ServerName == serverClassName || array == serverClassName)
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Checks whether specified class name is simple type
		/// </summary>
        /// <param name="typeName">Class name</param>
		/// <returns></returns>
		public static bool IsSimpleType(string typeName)
		{
            return __SimpleTypes.Contains(typeName);
		}

		/// <summary>
		/// Checks whether specified class is array of simple type
		/// </summary>
		/// <returns></returns>
		public static bool IsArrayOfSimpleType(System.Type type) {
			if (type.IsArray) {
				// Strips the trailing "[]" from the full name, so "System.Int32[]" checks
				// "System.Int32". A jagged array such as "System.Int32[][]" checks
				// "System.Int32[]" and yields false.
				string elementTypeName = type.FullName.Substring(0, type.FullName.Length - 2);
				return IsSimpleType(elementTypeName);
			}

			return false;
		}

        /// <summary>
        /// Checks whether specified class name is array of simple type
        /// </summary>
        /// <param name="typeName">Class name</param>
        /// <returns></returns>
        public static bool IsArrayOfSimpleType(string typeName)
        {

            if (string.IsNullOrEmpty(typeName))
                throw new ArgumentException(null, "typeName");

            // Type.GetType with throwOnError false resolves only names loadable from mscorlib or
            // the calling assembly; anything else returns null and counts as not an array.
            Type objectType = Type.GetType(typeName, false);

            if (objectType != null && objectType.IsArray) {
                string elementTypeName = objectType.FullName.Substring(0, objectType.FullName.Length - 2);
				return IsSimpleType(elementTypeName);
			}

			return false;
        }

		/// <summary>
		/// Checks whether this is class
		/// </summary>
		/// <returns></returns>
		public static bool IsObjectType(System.Type type)
		{

			if (type == null)
				throw new ArgumentNullException("type");

			// Every type is assignable to object, so the first term is always true. The rest
			// excludes strings, arrays, simple types and enums.
			return typeof(object).IsAssignableFrom(type)
				&& !typeof(string).IsAssignableFrom(type)
				&& !typeof(Array).IsAssignableFrom(type)
				&& !IsSimpleType(type.FullName)
				&& !type.IsEnum
				&& type != typeof(Enum);
		}

		/// <summary>
		/// Gets class with specified name (gets class name on server side)
		/// </summary>
		/// <param name="typeName">Name of class</param>
		/// <returns></returns>
		public static System.Type GetServerClass(string typeName)
		{

			if (string.IsNullOrEmpty(typeName))
				throw new ArgumentException(null, "typeName");

			Type type = null;

			// Removes one "[]" before mapping, so an array name resolves to its element type and
			// never to the array type itself.
			if (typeName.EndsWith(ARRAY_BRACKETS)) {
				typeName = typeName.Substring(0, typeName.Length - 2);
			}

			// Throws CommunicationException for an unmapped name before any type lookup happens.
			typeName = GetServerClassName(typeName);

			// Looks in the normal probing paths first, then ATADevices.dll, then the extra
			// assemblies in list order; returns null if none has the type.
			type = Type.GetType(typeName);

			if (type == null) {
				type = __DataAssembly.GetType(typeName);
				if (type == null) {
					foreach (Assembly tAssembly in __OtherAssemblies) {
						type = tAssembly.GetType(typeName);
						if (type != null) {
							break;
						}
					}
				}
			}

			return type;
		}

		#endregion

		/// <summary>
		/// Mapping of classes
		/// </summary>
		internal class ClassMapping
		{
			/// <summary>
			/// Class name on server side
			/// </summary>
			private readonly string __ServerName;

			/// <summary>
			/// Class name on client side
			/// </summary>
			private readonly string __ClientName;

			/// <summary>
			/// Initializes mapping
			/// </summary>
			/// <param name="serverName">Class name on server side</param>
			/// <param name="clientName">Class name on client side</param>
			internal ClassMapping(string serverName, string clientName) {
				if (string.IsNullOrEmpty(serverName))
					throw new ArgumentException(null, "serverName");


				if (string.IsNullOrEmpty(clientName))
					throw new ArgumentException(null, "clientName");


				__ServerName = serverName;
				__ClientName = clientName;
			}

			/// <summary>
			/// Class name on server side
			/// </summary>
			internal string ServerName
			{
				get { return __ServerName; }
			}

			/// <summary>
			/// Class name on client side
			/// </summary>
			internal string ClientName
			{
				get { return __ClientName; }
			}
		}
	}
}
