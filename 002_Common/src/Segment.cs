using System;
using System.Runtime.InteropServices;

namespace Common
{
    /// <summary>
    /// A block of unmanaged memory, or a view on part of another segment that shares its memory.
    /// Only memory allocated by the segment itself is freed by its finalizer.
    /// </summary>
    public class Segment : ILinearSpace, ICloneable
    {
        private IntPtr __Data;
        private uint __Size;
        private bool __Owned;
        /// <summary>
        /// Keeps the parent of a view alive while the view is used.
        /// </summary>
        private Segment __Parent;

        /// <summary>
        /// Allocates Size bytes of zeroed memory that the segment owns.
        /// </summary>
        public Segment(uint Size)
        {
            __Data = Marshal.AllocHGlobal((IntPtr)Math.Max(Size, 1u));
            __Size = Size;
            __Owned = true;
            FillZero(0, Size);
        }

        /// <summary>
        /// A view from Offset to the end of Parent.
        /// </summary>
        public Segment(Segment Parent, uint Offset)
            : this(Parent, Offset, Offset <= Parent.__Size ? Parent.__Size - Offset : 0)
        {
        }

        /// <summary>
        /// A view of Size bytes at Offset of Parent.
        /// </summary>
        public Segment(Segment Parent, uint Offset, uint Size)
        {
            if ((ulong)Offset + Size > Parent.__Size)
                throw new SpaceAccessViolationException(Offset, Size, Parent.__Size);
            __Data = Parent.__Data + (int)Offset;
            __Size = Size;
            __Parent = Parent;
        }

        /// <summary>
        /// Wraps memory the segment does not own.
        /// </summary>
        public Segment(IntPtr Data, uint Size)
        {
            __Data = Data;
            __Size = Size;
        }

        ~Segment()
        {
            if (__Owned)
            {
                Marshal.FreeHGlobal(__Data);
                __Owned = false;
            }
        }

        public IntPtr Data
        {
            get { return __Data; }
        }

        public ulong Size
        {
            get { return __Size; }
        }

        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartPos, Size, Destination);
            Destination.FillFrom(this, (uint)StartPos, 0, Size);
        }

        /// <summary>
        /// A deep copy that owns its memory.
        /// </summary>
        public object Clone()
        {
            Segment Copy = new Segment(__Size);
            Copy.FillFrom(this, 0, 0, __Size);
            return Copy;
        }

        /// <summary>
        /// Copies Count bytes from Source at SourceOffset to this segment at DestinationOffset.
        /// </summary>
        public unsafe void FillFrom(Segment Source, uint SourceOffset, uint DestinationOffset, uint Count)
        {
            if ((ulong)SourceOffset + Count > Source.__Size)
                throw new SpaceAccessViolationException(SourceOffset, Count, Source.__Size);
            if ((ulong)DestinationOffset + Count > __Size)
                throw new SpaceAccessViolationException(DestinationOffset, Count, __Size);
            Buffer.MemoryCopy((byte*)Source.__Data + SourceOffset, (byte*)__Data + DestinationOffset, Count, Count);
            GC.KeepAlive(Source);
        }

        public unsafe void FillZero(uint Offset, uint Count)
        {
            if ((ulong)Offset + Count > __Size)
                throw new SpaceAccessViolationException(Offset, Count, __Size);
            byte* p = (byte*)__Data + Offset;
            for (uint i = 0; i < Count; i++)
                p[i] = 0;
        }

        /// <summary>
        /// Bit n is bit n%8 of byte n/8.
        /// </summary>
        public bool BitState(ulong BitPos)
        {
            if (BitPos >= (ulong)__Size << 3)
                throw new SpaceAccessViolationException(BitPos, 1, (ulong)__Size << 3);
            return (Marshal.ReadByte(__Data, (int)(BitPos >> 3)) & (1 << (int)(BitPos & 7))) != 0;
        }

        /// <summary>
        /// Searches this segment from StartPos for a bit equal to Value. Pos is relative to the
        /// segment; false when none is found.
        /// </summary>
        public bool FindBitFrom(ulong StartPos, bool Value, ref ulong Pos)
        {
            ulong BitCount = (ulong)__Size << 3;
            for (ulong Bit = StartPos; Bit < BitCount; Bit++)
            {
                byte Value8 = Marshal.ReadByte(__Data, (int)(Bit >> 3));
                // A whole byte without the wanted bit is skipped at once.
                if ((Bit & 7) == 0 && Value8 == (Value ? 0x00 : 0xFF))
                {
                    Bit += 7;
                    continue;
                }
                if (((Value8 & (1 << (int)(Bit & 7))) != 0) == Value)
                {
                    Pos = Bit;
                    return true;
                }
            }
            return false;
        }
    }
}
