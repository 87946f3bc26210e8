using System;

namespace Communication {
	/// <summary>
	/// Conversions go through a wider signed type and then an unchecked narrowing cast, so
	/// out-of-range values wrap instead of throwing.
	/// </summary>
	public static class JavaTypeConverter {
		/// <summary>
		/// Converts object to UInt32
		/// </summary>
		/// <param name="value">Object to convert</param>
		/// <returns>Value of object as UInt32</returns>
		public static uint ToUInt(object value) {
			if (value == null) {
				throw new ArgumentNullException("value");
			}


			// Convert.ToInt64 followed by the cast keeps only the low 32 bits; for example -1
			// becomes 4294967295.
			return (uint)Convert.ToInt64(value);
		}

		/// <summary>
		/// Converts object to UInt16
		/// </summary>
		/// <param name="value">Object to convert</param>
		/// <returns>Value of object as UInt16</returns>
		public static ushort ToUShort(object value) {
			if (value == null) {
				throw new ArgumentNullException("value");
			}

			// The narrowing keeps the low 16 bits, so 65537 becomes 1 and -1 becomes 65535.
			return (ushort)Convert.ToInt32(value);
		}

		/// <summary>
		/// Converts object to Byte
		/// </summary>
		/// <param name="value">Object to convert</param>
		/// <returns>Value of object as Byte</returns>
		public static byte ToByte(object value) {
			if (value == null) {
				throw new ArgumentNullException("value");
			}

			// The narrowing keeps the low 8 bits, so 300 becomes 44 and -1 becomes 255.
			return (byte)Convert.ToInt64(value);
		}

		/// <summary>
		/// Converts array of object to Byte
		/// </summary>
		/// <param name="value">Array of object to convert</param>
		/// <returns>Value of array of object as Byte</returns>
		public static byte[] ToBytes(byte[] value) {
			if (value == null) {
				throw new ArgumentNullException("value");
			}


			// Changes the passed array in place and returns that same array.
			for (int i = 0; i < value.Length; i++) {
				value[i] = JavaTypeConverter.ToByte(value[i]);
			}

			return value;
		}
	}
}
