/*
 * Pulse's logo for the window's caption row: the pulse line the app draws on its share card,
 * stroked in the setup's blue and fitted into a fixed 30×20 box.
 */
using System.Windows;
using System.Windows.Media;

namespace Pulse.Setup;

/// <summary>The Pulse logo at a fixed small size.</summary>
public sealed class Mark : FrameworkElement
{
    private const double Wide = 30, High = 20;

    /// <summary>The same path and stroke as the share card's mark.</summary>
    private static readonly Geometry Line = Geometry.Parse("M12 25 H33.5 L40 36 L50 -3 L60 47 L66.5 25 H88");

    private static readonly Pen Stroke = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xD4)), 8) { MiterLimit = 2.2 });

    private static Pen Frozen(Pen pen) { pen.Freeze(); return pen; }

    protected override Size MeasureOverride(Size available) => new(Wide, High);

    protected override void OnRender(DrawingContext dc)
    {
        // The line with its stroke is scaled to fit the box and centred in it.
        Rect bounds = Line.GetRenderBounds(Stroke);
        double scale = Math.Min(Wide / bounds.Width, High / bounds.Height);
        dc.PushTransform(new TranslateTransform((Wide - bounds.Width * scale) / 2, (High - bounds.Height * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.PushTransform(new TranslateTransform(-bounds.X, -bounds.Y));
        dc.DrawGeometry(null, Stroke, Line);
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }
}
