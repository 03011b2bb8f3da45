/*
 * Draws an optional tint and, over it, a blurred copy of another visual's rendering, aimed so that
 * the part seen is what lies beneath this element. Rebuild puts a fresh VisualBrush and BlurEffect
 * on the single child rectangle, on load and whenever Source, Radius or IsActive changes. Place
 * then sets the brush's viewbox to this element's position over the source. It runs again after
 * every layout pass while the element is loaded. ArrangeOverride sizes the rectangle one radius
 * larger on each side and clips it back. Place does nothing until Rebuild has set _brush.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace Pulse.App;

/// <summary>
/// A live, blurred look at whatever is beneath this element.
/// 一块实时的「磨砂玻璃」——糊开它身后真实渲染出的画面。
///
/// A BlurEffect over a VisualBrush of the source visual. The brush's viewbox follows the
/// element's position over the source after every layout pass. The blurred picture reaches
/// one radius beyond the element's bounds and is clipped back to the element's rounded
/// rectangle, so the blur has no faded edge. An optional tint is drawn under the picture.
/// </summary>
public sealed class GlassBackdrop : FrameworkElement
{
    /// <summary>
    /// Changing the source rebuilds the brush and blur, so the picture follows the new visual.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(Visual), typeof(GlassBackdrop),
            new PropertyMetadata(null, (d, _) => ((GlassBackdrop)d).Rebuild()));

    /// <summary>The blur radius, and how far the picture reaches past the element's bounds.</summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(double), typeof(GlassBackdrop),
            new PropertyMetadata(16.0, (d, _) => ((GlassBackdrop)d).Rebuild()));

    /// <summary>The element's own corner radius: the backdrop's clip follows it.</summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(GlassBackdrop),
            new PropertyMetadata(0.0, (d, _) => ((GlassBackdrop)d).InvalidateArrange()));

    /// <summary>The tint drawn across the element's bounds.</summary>
    public static readonly DependencyProperty BaseProperty =
        DependencyProperty.Register(nameof(Base), typeof(Brush), typeof(GlassBackdrop),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>False drops the blurred picture; only the tint is still drawn.</summary>
    public static readonly DependencyProperty IsActiveProperty =
        DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(GlassBackdrop),
            new PropertyMetadata(true, (d, _) => ((GlassBackdrop)d).Rebuild()));

    /// <summary>The surface to show through. Only a UIElement source is followed as the element moves.</summary>
    public Visual? Source
    {
        get => (Visual?)GetValue(SourceProperty);
        set => SetValue(SourceProperty, value);
    }

    public double Radius
    {
        get => (double)GetValue(RadiusProperty);
        set => SetValue(RadiusProperty, value);
    }

    public double CornerRadius
    {
        get => (double)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public Brush? Base
    {
        get => (Brush?)GetValue(BaseProperty);
        set => SetValue(BaseProperty, value);
    }

    /// <summary>
    /// Hit testing is off, so clicks pass through to the content beneath. The rectangle is the only
    /// visual child.
    /// </summary>
    public GlassBackdrop()
    {
        IsHitTestVisible = false;
        AddVisualChild(_picture);

        // Re-aim the viewbox after every layout pass while loaded.
        Loaded += (_, _) => { Rebuild(); LayoutUpdated += OnLayoutUpdated; };
        // Detaching on unload stops the per-layout re-aiming while the element is out of the tree.
        // Loaded attaches the handler again and rebuilds.
        Unloaded += (_, _) => LayoutUpdated -= OnLayoutUpdated;
    }

    /// <summary>
    /// Content drawn in OnRender sits beneath the visual children, so the tint lies under the
    /// blurred rectangle.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        if (Base is { } tint) dc.DrawRectangle(tint, null, new Rect(RenderSize));
    }

    private readonly Rectangle _picture = new() { IsHitTestVisible = false };
    private VisualBrush? _brush;
    private Rect _viewbox;

    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index) => _picture;

    /// <summary>
    /// The element asks for no size of its own. Its size comes entirely from what the parent
    /// arranges.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 0);

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The picture reaches one radius past every edge; the clip trims it back to the element.
        var radius = Radius;
        // Example: a 200×100 element with radius 16 gets a rectangle at (-16,-16), sized 232×132.
        _picture.Arrange(new Rect(-radius, -radius,
            finalSize.Width + radius * 2, finalSize.Height + radius * 2));

        // The clip is rebuilt on every arrange with the current corner radius. Only the element's
        // own rounded rectangle stays visible.
        Clip = new RectangleGeometry(new Rect(finalSize), CornerRadius, CornerRadius);
        return finalSize;
    }

    /// <summary>
    /// When inactive or without a source, the fill and effect are removed and _brush is nulled.
    /// Only the tint remains, and Place stops working.
    /// </summary>
    private void Rebuild()
    {
        if (!IsActive || Source is null)
        {
            _brush = null;
            _picture.Fill = null;
            _picture.Effect = null;
            return;
        }

        // Stretch None with an absolute viewbox and top-left alignment draws the source at its
        // natural scale. Because the viewbox and the rectangle have the same size, the mapping is
        // pixel for pixel.
        _brush = new VisualBrush(Source)
        {
            Stretch = Stretch.None,
            ViewboxUnits = BrushMappingMode.Absolute,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            TileMode = TileMode.None
        };
        // An empty viewbox makes Near false, so the next Place always writes the viewbox to the
        // new brush, even if the position has not changed.
        _viewbox = Rect.Empty;
        _picture.Fill = _brush;
        _picture.Effect = new BlurEffect
        {
            Radius = Radius,
            KernelType = KernelType.Gaussian,
            RenderingBias = RenderingBias.Performance
        };

        // Re-arranging lets a new radius resize the oversized rectangle before the viewbox is
        // placed.
        InvalidateArrange();
        Place();
    }

    private void OnLayoutUpdated(object? sender, EventArgs e) => Place();

    /// <summary>
    /// Place bails out when there is no brush, when the source is not a UIElement, or when this
    /// element is hidden or has no size yet.
    /// </summary>
    private void Place()
    {
        if (_brush is null || Source is not UIElement origin || !IsVisible
            || ActualWidth <= 0 || ActualHeight <= 0) return;

        // Both must be connected to a presentation source before they can be mapped.
        if (PresentationSource.FromVisual(this) is null
            || PresentationSource.FromVisual(origin) is null) return;

        Point position;
        // The element's top-left corner, expressed in the source's coordinates.
        try { position = TransformToVisual(origin).Transform(new Point(0, 0)); }
        catch (InvalidOperationException) { return; }   // no common ancestor right now — next pass

        // The viewbox is the element's bounds over the source, grown by the radius on every side.
        var radius = Radius;
        // Example: an element at (40,30) over the source, 200×100, radius 16, gives a viewbox of
        // (24,14,232,132). This matches the rectangle's extent exactly.
        var viewbox = new Rect(position.X - radius, position.Y - radius,
            ActualWidth + radius * 2, ActualHeight + radius * 2);
        // Changes under 0.01 are skipped, so a layout pass that moved nothing leaves the brush
        // untouched.
        if (Near(viewbox, _viewbox)) return;

        _viewbox = viewbox;
        _brush.Viewbox = viewbox;
    }

    /// <summary>
    /// An empty b means no viewbox has been written since the last Rebuild, so the result is always
    /// false then.
    /// </summary>
    private static bool Near(Rect a, Rect b) =>
        !b.IsEmpty
        && Math.Abs(a.X - b.X) < 0.01 && Math.Abs(a.Y - b.Y) < 0.01
        && Math.Abs(a.Width - b.Width) < 0.01 && Math.Abs(a.Height - b.Height) < 0.01;
}
