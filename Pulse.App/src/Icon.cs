/*
 * Draws a geometry authored on a 24-unit grid as a stroked outline in a square of Size pixels,
 * using the inherited Foreground. The geometry comes either from Data directly or from Kind, which
 * looks up an application resource and writes it into Data. A later Kind change therefore replaces
 * any Data set before it. Measure reports a Size×Size square. Render scales the grid to that
 * square and thins the pen to match, so the line width stays constant.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Pulse.App;

/// <summary>
/// A stroke-drawn icon: a fixed 24-unit grid, one geometry, drawn with the foreground.
/// 矢量图标——固定 24 格线稿，一个 Geometry，用前景色描出来。
///
/// The geometry is scaled to <see cref="Size"/>; the stroke keeps its width in pixels
/// whatever the size.
/// </summary>
public sealed class Icon : FrameworkElement
{
    private const double Grid = 24.0;

    /// <summary>The 24-unit geometry. Bind this, or use <see cref="Kind"/> for one of the set.</summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The key of a Geometry resource in the application's resources.</summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Icon),
            new PropertyMetadata(null, (d, e) =>
            {
                var icon = (Icon)d;
                // A missing key, a resource that is not a Geometry, or no running Application all
                // yield null Data, which draws nothing. A null Kind also clears Data.
                icon.Data = e.NewValue is string kind
                    ? Application.Current?.TryFindResource(kind) as Geometry
                    : null;
            }));

    /// <summary>The edge of the drawn square, in pixels.</summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(20.0, FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The stroke's width in pixels, the same at every size.</summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(1.5, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <remarks>
    /// Shared with TextElement.Foreground and inherited down the visual tree.
    /// </remarks>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Icon),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.AffectsRender));

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public string? Kind
    {
        get => (string?)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>
    /// Hit testing is off, so the icon never takes mouse input from the control it sits in.
    /// </summary>
    public Icon()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// The available size is ignored. The icon always asks for exactly Size by Size.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    protected override void OnRender(DrawingContext dc)
    {
        var data = Data;
        var size = Size;
        // Without geometry, or with a zero or negative size, nothing is drawn. This also keeps the
        // scale division below from using a zero scale.
        if (data is null || size <= 0) return;

        // Example: Size 20 gives a scale of 20/24 ≈ 0.833. The pen is then 1.5/0.833 = 1.8 grid
        // units, which the transform shrinks back to 1.5 pixels.
        var scale = size / Grid;

        // The pen is divided by the scale so the transform brings it back to StrokeThickness.
        var pen = new Pen(Foreground, StrokeThickness / scale)
        {
            StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square,
            LineJoin = PenLineJoin.Miter, MiterLimit = 2
        };
        // Freezing makes the pen unchangeable before it is handed to the drawing context.
        pen.Freeze();

        // The transform applies only between Push and Pop, so the scale affects this one geometry.
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(null, pen, data);
        dc.Pop();
    }
}
