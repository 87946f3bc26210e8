/*
 * Checks that cluster and linear space wrappers over one random buffer return the same bytes as
 * plain slices of that buffer. The helpers turn bytes into a Segment, read clusters or linear
 * ranges back into arrays, and cut the expected slice. Each test compares the two and expects
 * SpaceAccessViolationException for reads past the end.
 */
using System;
using System.Linq;
using Common;
using NetFSTools;
using Xunit;

namespace Tests
{
    public class NetFSSpaceTests
    {
        /// <summary>
        /// A fixed seed gives the same bytes on every run, so a failure can be repeated.
        /// </summary>
        internal static byte[] RandomBytes(int Count, int Seed)
        {
            byte[] b = new byte[Count];
            new Random(Seed).NextBytes(b);
            return b;
        }

        internal static Segment ToSegment(byte[] b)
        {
            Segment s = new Segment((uint)b.Length);
            Helper.CopyBytesToSegment(b, s);
            return s;
        }

        internal static byte[] Clusters(IClusterSpace Space, ulong Start, uint Count)
        {
            // The buffer holds Count whole clusters, e.g. 2 clusters of 512 need 1024 bytes.
            Segment s = new Segment(Count * Space.ClusterSize);
            Space.ReadClusters(Start, Count, s);
            return Helper.CopyBytesFromSegment(s);
        }

        internal static byte[] Linear(ILinearSpace Space, ulong Start, uint Count)
        {
            Segment s = new Segment(Count);
            Space.ReadData(Start, Count, s);
            return Helper.CopyBytesFromSegment(s);
        }

        internal static byte[] Part(byte[] b, int Start, int Count)
        {
            return b.Skip(Start).Take(Count).ToArray();
        }

        // 20 clusters of 512 bytes and 100 bytes that make no whole cluster.
        readonly byte[] Data = RandomBytes(20 * 512 + 100, 1);

        [Fact]
        public void LinearClusterizerCutsALinearSpaceIntoClusters()
        {
            LinearClusterizer c = new LinearClusterizer(ToSegment(Data), 512);
            Assert.Equal(20ul, c.ClusterCount);
            // Cluster 3 starts at 3 * 512 = 1536.
            Assert.Equal(Part(Data, 1536, 1024), Clusters(c, 3, 2));
            // Only clusters 0 to 19 exist, so reading 19 and 20 overruns.
            Assert.Throws<SpaceAccessViolationException>(() => c.ReadClusters(19, 2, new Segment(1024)));
        }

        [Fact]
        public void BoundedClusterSpaceIsAWindowOfItsTarget()
        {
            LinearClusterizer c = new LinearClusterizer(ToSegment(Data), 512);
            BoundedClusterSpace b = new BoundedClusterSpace(c, 5, 10);
            Assert.Equal(10ul, b.ClusterCount);
            // The window starts at target cluster 5, so window cluster 1 is target cluster 6 at
            // byte 3072.
            Assert.Equal(Part(Data, 6 * 512, 1024), Clusters(b, 1, 2));
            Assert.Throws<SpaceAccessViolationException>(() => b.ReadClusters(9, 2, new Segment(1024)));
            // Start 15 plus 10 clusters exceeds the 20 available.
            Assert.Throws<InvalidOperationException>(() => new BoundedClusterSpace(c, 15, 10));
            Assert.Throws<InvalidOperationException>(() => new BoundedClusterSpace(c, 0, 0));
        }

        [Fact]
        public void ClusterMultiplierGroupsClusters()
        {
            ClusterMultiplier m = new ClusterMultiplier(new LinearClusterizer(ToSegment(Data), 512), 3);
            Assert.Equal(1536u, m.ClusterSize);
            // 20 clusters make 6 whole groups of 3, and the 2 left over are dropped.
            Assert.Equal(6ul, m.ClusterCount);
            Assert.Equal(Part(Data, 5 * 1536, 1536), Clusters(m, 5, 1));
            Assert.Throws<SpaceAccessViolationException>(() => m.ReadClusters(5, 2, new Segment(3072)));
        }

        [Fact]
        public void ClusterLinearizerReadsHeadMiddleAndTail()
        {
            ClusterLinearizer l = new ClusterLinearizer(new LinearClusterizer(ToSegment(Data), 512));
            Assert.Equal(20ul * 512, l.Size);
            // Bytes 700 to 2100 cover the end of cluster 1, all of clusters 2 and 3, and the start
            // of cluster 4.
            Assert.Equal(Part(Data, 700, 1400), Linear(l, 700, 1400));
            // This range lies inside cluster 1 alone.
            Assert.Equal(Part(Data, 600, 100), Linear(l, 600, 100));
            Assert.Equal(Part(Data, 1024, 1024), Linear(l, 1024, 1024));
            // 10000 + 300 exceeds the 10240 bytes available.
            Assert.Throws<SpaceAccessViolationException>(() => l.ReadData(10000, 300, new Segment(300)));

            ClusterLinearizer limited = new ClusterLinearizer(new LinearClusterizer(ToSegment(Data), 512), 5000);
            Assert.Equal(5000ul, limited.Size);
            // The reduced size rejects this range even though the clusters hold it.
            Assert.Throws<SpaceAccessViolationException>(() => limited.ReadData(4900, 200, new Segment(200)));
        }
    }
}
