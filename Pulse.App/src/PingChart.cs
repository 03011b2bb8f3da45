/*
 * Draws a time-series chart of router and internet round-trip times directly onto the drawing
 * context, with no child visuals. Each OnRender rebuilds everything from the current Samples. It
 * picks a vertical scale from the data, draws and labels the rules in the left gutter, then
 * strokes one trace per series and marks lost internet replies in the strip below the plot. Any
 * styling change repaints through AffectsRender, and so does any change inside an observable
 * Samples collection, whose handler stays attached only while the chart is loaded.
 */
using Pulse.Core;
using Pulse.Core.Network;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Pulse.App;

/// Twin traces over a stepped scale. The router's line betrays the Wi-Fi hop;
/// the internet's shows the connection itself; orange notches mark dead ticks.
public sealed class PingChart : FrameworkElement
{
    /// <summary>
    /// Candidate tops for the y axis, smallest first. OnRender takes the first one at or above the
    /// data's high mark, or 400 when none is, and readings above the top are pinned to the top
    /// rule.
    /// </summary>
    private static readonly double[] Scales = [20, 40, 80, 160, 400];
    /// <summary>
    /// Floor is the strip under the lowest rule that holds the lost-reply notches, drawn from
    /// height + 2 and 8 tall.
    /// </summary>
    private const double Gutter = 46, Floor = 10;    // axis labels ride there

    /// <summary>
    /// Items must be PingSample, or the Cast in OnRender throws. Changes inside the collection
    /// repaint the chart only if it raises CollectionChanged.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(System.Collections.IEnumerable), typeof(PingChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSamplesChanged));

    /// <summary>
    /// Count is the number of slots across the plot, not the number of samples: x places Index 0 at
    /// the left edge and Index Count - 1 at the right edge.
    /// </summary>
    public static readonly DependencyProperty CountProperty = Register(nameof(Count), 120);
    public static readonly DependencyProperty RouterProperty = Register<Brush>(nameof(Router), Brushes.Gray);
    public static readonly DependencyProperty InternetProperty = Register<Brush>(nameof(Internet), Brushes.White);
    public static readonly DependencyProperty LostProperty = Register<Brush>(nameof(Lost), Brushes.Orange);
    public static readonly DependencyProperty RuleProperty = Register<Brush>(nameof(Rule), Brushes.Gray);
    public static readonly DependencyProperty TextProperty = Register<Brush>(nameof(Text), Brushes.Gray);

    /// Owned by ourselves rather than TextElement.FontFamily in XAML: that
    /// attached property is inherited, and under a Window the theme's
    /// MessageFontFamily reaches this control via Window.FontFamily without
    /// OnRender ever hearing about it.
    public static readonly DependencyProperty FontFamilyProperty =
        TextElement.FontFamilyProperty.AddOwner(typeof(PingChart),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    private static DependencyProperty Register<T>(string name, T fallback) =>
        DependencyProperty.Register(name, typeof(T), typeof(PingChart), new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));

    public System.Collections.IEnumerable? Samples { get => (System.Collections.IEnumerable?)GetValue(SamplesProperty); set => SetValue(SamplesProperty, value); }
    public int Count { get => (int)GetValue(CountProperty); set => SetValue(CountProperty, value); }
    public Brush Router { get => (Brush)GetValue(RouterProperty); set => SetValue(RouterProperty, value); }
    public Brush Internet { get => (Brush)GetValue(InternetProperty); set => SetValue(InternetProperty, value); }
    public Brush Lost { get => (Brush)GetValue(LostProperty); set => SetValue(LostProperty, value); }
    public Brush Rule { get => (Brush)GetValue(RuleProperty); set => SetValue(RuleProperty, value); }
    public Brush Text { get => (Brush)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public FontFamily FontFamily { get => (FontFamily)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

    public PingChart()
    {
        // Subscription follows the visual lifetime, so an unloaded chart is no longer held or
        // repainted by its collection.
        Loaded += (_, _) => Listen(Samples, on: true);
        Unloaded += (_, _) => Listen(Samples, on: false);
    }

    private static void OnSamplesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chart = (PingChart)d;
        chart.Listen(e.OldValue, on: false);
        // While the chart is not loaded, only the old source is detached, and the Loaded handler
        // attaches the new one later.
        if (chart.IsLoaded) chart.Listen(e.NewValue, on: true);
    }

    private void Listen(object? source, bool on)
    {
        if (source is not System.Collections.Specialized.INotifyCollectionChanged obs) return;
        // Removing the handler first makes the call idempotent, so a repeated Loaded never leaves
        // two handlers attached.
        obs.CollectionChanged -= OnCollectionChanged;
        if (on) obs.CollectionChanged += OnCollectionChanged;
    }

    private void OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        var height = ActualHeight - Floor;
        var width = ActualWidth - Gutter;
        // Nothing is drawn until the plot has some width and more than 20 px of height, which also
        // keeps the 8 px top inset inside it.
        if (width <= 0 || height <= 20) return;

        // Ordering by Index makes each trace run left to right whatever the collection order. A
        // null Samples gives an empty list, which still draws rules and labels on the 20 scale.
        var points = (Samples?.Cast<PingSample>().OrderBy(s => s.Index).ToList()) ?? [];
        var sorted = points.SelectMany(s => new[] { s.RouterMs, s.InternetMs }).OfType<double>().Order().ToList();
        // The high mark is the 97th percentile of the non-null readings from both series plus 10%,
        // so a few spikes don't stretch the scale. With 100 readings the index is (int)(0.97 * 99)
        // = 96, and if that reading is 30 ms the mark is 33 and the top is 40.
        double high = sorted.Count == 0 ? 0 : sorted[(int)(0.97 * (sorted.Count - 1))] * 1.1;
        double top = Scales.FirstOrDefault(s => s >= high, Scales[^1]);

        var rule = new Pen(Rule, 1);
        rule.Freeze();
        for (int step = 0; step <= 4; step++)
        {
            // Step 0 lies at the bottom (height) and step 4 at 8 px from the top. Rounding and
            // then adding 0.5 centres each 1 px line on a device pixel.
            double ruleY = Math.Round(8 + (height - 8) * (1 - step / 4.0)) + 0.5;
            dc.DrawLine(rule, new Point(Gutter, ruleY), new Point(Gutter + width, ruleY));
            // Only steps 0, 2 and 4 are labelled: zero, half the top, and the top, which alone
            // carries the unit.
            if (step % 2 == 1) continue;
            var label = new FormattedText(
                step == 4 ? L.F($"{top:0} ms") : $"{top * step / 4:0}",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                11.5, Text, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(label, new Point(Gutter - 8 - label.Width, ruleY - label.Height / 2));
        }
        // Clips to the plot, so Index values beyond Count - 1 are cut off at the right edge. The
        // Pop at the end removes the clip.
        dc.PushClip(new RectangleGeometry(new Rect(Gutter, 0, width, ActualHeight)));

        // Max(1, ...) keeps a Count of 0 or 1 from dividing by zero.
        double x(int index) => Gutter + width * index / Math.Max(1, Count - 1);
        double y(double ms) => 8 + (height - 8) * (1 - Math.Clamp(ms / top, 0, 1));

        void Trace(IEnumerable<(int Index, double? Ms)> points, Brush brush, double thickness)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                bool open = false;
                foreach (var (index, ms) in points)
                {
                    // A missing reading ends the current figure, so a lost reply leaves a gap
                    // instead of joining its neighbours.
                    if (ms is not { } reading) { open = false; continue; }
                    var point = new Point(x(index), y(reading));
                    if (open) ctx.LineTo(point, isStroked: true, isSmoothJoin: true);
                    else ctx.BeginFigure(point, isFilled: false, isClosed: false);
                    open = true;
                }
            }
            geometry.Freeze();
            var pen = new Pen(brush, thickness)
            {
                LineJoin = PenLineJoin.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };
            pen.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }

        Trace(points.Select(s => (s.Index, s.RouterMs)), Router, 1.5);
        // The internet trace is drawn second and thicker, so it lies on top where the two traces
        // overlap.
        Trace(points.Select(s => (s.Index, s.InternetMs)), Internet, 2.0);

        // A lost reply is a sample with no internet reading. Its notch is 2 px wide and centred on
        // that sample's x.
        foreach (var lost in points.Where(s => s.InternetMs == null))
            dc.DrawRectangle(Lost, null, new Rect(x(lost.Index) - 1, height + 2, 2, 8));

        dc.Pop();
    }
}
