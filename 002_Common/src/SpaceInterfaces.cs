using System;

namespace Common
{
    /// <summary>
    /// A space addressed in bytes.
    /// </summary>
    public interface ILinearSpace
    {
        ulong Size { get; }

        /// <summary>
        /// Reads Size bytes from StartPos into Destination, starting at its offset 0.
        /// </summary>
        void ReadData(ulong StartPos, uint Size, Segment Destination);
    }

    /// <summary>
    /// A space addressed in clusters of ClusterSize bytes.
    /// </summary>
    public interface IClusterSpace
    {
        uint ClusterSize { get; }

        ulong ClusterCount { get; }

        void ReadClusters(ulong StartCluster, uint ClusterCount, Segment Destination);

        void WriteClusters(ulong StartCluster, uint ClusterCount, Segment DataToWrite);
    }

    /// <summary>
    /// A space addressed in bits; bit n is bit n%8 of byte n/8.
    /// </summary>
    public interface IBitSpace
    {
        ulong BitCount { get; }

        bool BitState(ulong BitPos);

        bool FindBitFrom(ulong StartPos, bool Value, ref ulong Pos);

        void SetBitState(ulong BitPos, bool BitState);
    }
}
