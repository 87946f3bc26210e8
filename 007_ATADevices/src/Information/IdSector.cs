using System;
using System.Runtime.InteropServices;

namespace ATADevices.Information
{
    /// <summary>
    /// The 512-byte ATA IDENTIFY DEVICE block: 256 little-endian words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IdSector
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public ushort[] Words;
    }
}
