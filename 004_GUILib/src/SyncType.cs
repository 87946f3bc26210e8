/*
 * Two-value enum telling whether a step runs before or after painting.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GUILib
{
	public enum SyncType{stBeforePaint,stAfterPaint};
}
