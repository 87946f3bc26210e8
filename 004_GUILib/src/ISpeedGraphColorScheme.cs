/*
 * Get-only brushes and pens that a speed-graph painter reads to fill the background, draw the
 * graph line and guides, caption guides and draw line and rectangle overlays; each implementation
 * chooses the objects returned.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GUILib
{
	public interface ISpeedGraphColorScheme
	{
		Brush ColorBackground
		{
			get;
		}
		Pen GraphPen
		{
			get;
		}
		Pen HGuidePen
		{
			get;
		}
		Pen VGuidePen
		{
			get;
		}
		Brush MeasureBrush
		{
			get;
		}
		HatchBrush hgb
		{
			get;
		}
		HatchBrush vgb
		{
			get;
		}
		Brush GuideCaptionBrush
		{
			get;
		}
		Pen DrawingLinePen
		{
			get;
		}
		Pen DrawingRectPen
		{
			get;
		}
	}
}
