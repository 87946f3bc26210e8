using System;

namespace GUILib
{
    /// <summary>
    /// Checks the hex patterns typed into TextBoxWithHex.
    /// </summary>
    public static class SegmentPatternFill
    {
        /// <summary>
        /// True when every character is a hex digit, either case; the length is not checked.
        /// </summary>
        public static bool ValidatePattern(string Pattern)
        {
            foreach (char c in Pattern)
            {
                if (!Uri.IsHexDigit(c))
                    return false;
            }
            return true;
        }
    }
}
