/*
 * Draws an open circular gauge onto the drawing context: an optional full-length track and, over
 * it, an arc covering a fraction of the sweep. Setting Value does not repaint by itself. Its
 * callback clamps the new value and passes it to Motion.To as the target for the private Shown
 * property. Shown is AffectsRender, so each change to it repaints, and OnRender measures Shown
 * against Maximum to size the arc.
 */
using System.Windows;
using System.Windows.Media;

namespace Pulse.App;

/// An open ring gauge: an optional full track and a data arc that eases
/// toward each new value.
public sealed class RingGauge : FrameworkElement
{
    /// <summary>
    /// Value has no AffectsRender flag, so it reaches the screen only through the Shown target set
    /// in OnValueChanged.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge),
            new PropertyMetadata(0D, OnValueChanged));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(100D, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Changing Maximum repaints at once with the current Shown. The target is re-clamped only on
    /// the next Value change, and OnRender holds the fraction to 0..1 until then.
    /// </summary>
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }

    /// The full track behind the data arc — null draws none.
    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(6D, FrameworkPropertyMetadataOptions.AffectsRender));

    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    /// How far round the value arc starts, and how far it is allowed to sweep.
    public static readonly DependencyProperty StartAngleProperty =
        DependencyProperty.Register(nameof(StartAngle), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(225D, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Uses the compass degrees of At. The default 225 starts at the lower left, and the default
    /// 270 sweep ends at 495, which is 135, the lower right, so the gap sits at the bottom.
    /// </summary>
    public double StartAngle { get => (double)GetValue(StartAngleProperty); set => SetValue(StartAngleProperty, value); }

    public static readonly DependencyProperty SweepAngleProperty =
        DependencyProperty.Register(nameof(SweepAngle), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(270D, FrameworkPropertyMetadataOptions.AffectsRender));

    public double SweepAngle { get => (double)GetValue(SweepAngleProperty); set => SetValue(SweepAngleProperty, value); }

    /// Square ends. A round cap is a semicircle crossing the gap, and the gap is the
    /// whole point of an open gauge.
    public static readonly DependencyProperty FlatCapsProperty =
        DependencyProperty.Register(nameof(FlatCaps), typeof(bool), typeof(RingGauge),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool FlatCaps { get => (bool)GetValue(FlatCapsProperty); set => SetValue(FlatCapsProperty, value); }

    // what the arc draws — eased toward Value rather than jumping to it
    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register("Shown", typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0D, FrameworkPropertyMetadataOptions.AffectsRender));

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var gauge = (RingGauge)d;
        // NaN becomes 0, and the target is clamped to 0..Maximum, with a negative Maximum treated
        // as 0. For example, Value 130 with Maximum 100 targets 100.
        double to = e.NewValue is double v && !double.IsNaN(v) ? v : 0;
        Motion.To(gauge, ShownProperty, Math.Clamp(to, 0, Math.Max(gauge.Maximum, 0)),
            700, Motion.Out);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The ring fits the smaller side and is centred. A control no larger than its stroke draws
        // nothing.
        double diameter = Math.Min(ActualWidth, ActualHeight);
        double strokeWidth = StrokeThickness;
        if (diameter <= strokeWidth || strokeWidth <= 0) return;

        // The radius runs to the stroke's centre line, so the outer edge touches the bounds: 80 px
        // with thickness 6 gives radius 37 and an outer edge at 40.
        double radius = (diameter - strokeWidth) / 2;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        double sweep = Math.Clamp(SweepAngle, 0, 360);

        // The track spans the full sweep and is drawn first, so the data arc paints over it.
        if (Track is { } track) DrawArc(dc, track, center, radius, strokeWidth, sweep);

        // Shown, not Value — the arc is the lived-in part
        double maximum = Maximum;
        double fraction = maximum <= 0 ? 0 : Math.Clamp((double)GetValue(ShownProperty) / maximum, 0, 1);
        // Fractions at or below 0.002 draw nothing, which on the default 270 sweep is about half a
        // degree.
        if (fraction > 0.002)   // no seed: enters at 0 and grows
            DrawArc(dc, Stroke, center, radius, strokeWidth, sweep * fraction);
    }

    private void DrawArc(DrawingContext dc, Brush brush, Point center, double radius, double thickness, double sweep)
    {
        var cap = FlatCaps ? PenLineCap.Flat : PenLineCap.Round;
        var pen = new Pen(brush, thickness) { StartLineCap = cap, EndLineCap = cap };
        pen.Freeze();

        // A full turn is drawn as an ellipse because an arc whose start and end points coincide
        // draws nothing.
        if (sweep >= 359.99)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        var start = At(center, radius, StartAngle);
        var end = At(center, radius, StartAngle + sweep);

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            // isLargeArc must switch on above 180 degrees, or the arc would take the shorter way
            // between the same endpoints. Clockwise matches the direction in which At's angles
            // grow.
            ctx.ArcTo(end, new Size(radius, radius), 0, isLargeArc: sweep > 180, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    // compass angles: 0 is straight up, clockwise on screen
    private static Point At(Point center, double radius, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        // x uses Sin and y uses minus Cos because screen y grows downward: 0 degrees lands at the
        // top and 90 at the right.
        return new Point(center.X + radius * Math.Sin(radians), center.Y - radius * Math.Cos(radians));
    }
}
