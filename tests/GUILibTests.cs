using GUILib;
using Xunit;

namespace Tests
{
    public class GUILibTests
    {
        [Fact]
        public void ValidatePatternAcceptsHexDigitsOnly()
        {
            Assert.True(SegmentPatternFill.ValidatePattern("0123456789ABCDEFabcdef"));
            Assert.True(SegmentPatternFill.ValidatePattern("A1F"));
            Assert.False(SegmentPatternFill.ValidatePattern("G"));
            Assert.False(SegmentPatternFill.ValidatePattern("Up"));
            Assert.False(SegmentPatternFill.ValidatePattern("A1 F0"));
        }
    }
}
