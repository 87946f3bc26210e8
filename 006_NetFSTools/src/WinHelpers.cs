using System;
using Mono.Unix.Native;

namespace NetFSTools
{
	/// <summary>
	/// File handle calls on the handles that LLHelpers returns, which are POSIX file descriptors.
	/// </summary>
	static class WinHelpers
	{
		/// <summary>
		/// Size of the open file in bytes; false, with a size of 0, when the descriptor cannot be
		/// queried.
		/// </summary>
		public static bool WinGetFileSizeEx(IntPtr Handle, out long FileSize)
		{
			Stat Info;
			if (Syscall.fstat(Handle.ToInt32(), out Info) != 0)
			{
				FileSize = 0;
				return false;
			}
			FileSize = Info.st_size;
			return true;
		}

		public static bool WinCloseHandle(IntPtr Handle)
		{
			return Syscall.close(Handle.ToInt32()) == 0;
		}
	}
}
