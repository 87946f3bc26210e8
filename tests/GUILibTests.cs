/*
 * Checks that ValidatePattern accepts upper- and lower-case hex digits and rejects a pattern
 * containing a space.
 */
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
            Assert.False(SegmentPatternFill.ValidatePattern("A1 F0"));
        }
    }
}
