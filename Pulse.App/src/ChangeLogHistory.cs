/*
 * Draws a day-by-day step chart of how many keep-awake changes are held, built from the
 * ChangeLogEvent items in Events. Sorted puts them in time order. OnRender folds their Deltas into
 * running levels that never go below zero. It maps each event to an x inside its day's column and
 * each level to a y above the axis, then paints the fill, "Now", the day ticks and finally the
 * line, so the line lies on top. LevelNow repeats the same fold for the automation peer, so the
 * spoken count matches the line's right end.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Pulse.Core;

namespace Pulse.App;

// Sits above the TraceStrip and draws how many keep-awake changes were held over time: a step line that
// lies on the axis when nothing is held and rises one step for each held change, a fade beneath it, a tick
// with a date for each day, and "Now" at the far right.
//
// Stores and watches nothing. The changes come in through Events.
public sealed class ChangeLogHistory : FrameworkElement
{
    /// <summary>
    /// Any enumerable is accepted; items that are not ChangeLogEvent are skipped, and null draws an
    /// empty axis.
    /// </summary>
    public static readonly DependencyProperty EventsProperty =
        Register<System.Collections.IEnumerable?>(nameof(Events), null);
    public static readonly DependencyProperty HighProperty =
        Register<Brush>(nameof(High), Brushes.White);
    public static readonly DependencyProperty RestProperty =
        Register<Brush>(nameof(Rest), Brushes.Gray);
    public static readonly DependencyProperty TickProperty =
        Register<Brush>(nameof(Tick), Brushes.Gray);
    /// <summary>
    /// Opacity at the top of the fill, clamped to 0..1 when drawn; zero or below draws no fill.
    /// </summary>
    public static readonly DependencyProperty SpillProperty =
        Register(nameof(Spill), 0.2);
    public static readonly DependencyProperty ThicknessProperty =
        Register(nameof(Thickness), 2.0);

    /// <summary>
    /// Shared with TextElement and inherited, so font and colour set on an ancestor reach the
    /// labels.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(ChangeLogHistory), new FrameworkPropertyMetadata(Brushes.Gray,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FontFamilyProperty = TextElement.FontFamilyProperty.AddOwner(
        typeof(ChangeLogHistory), new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
        typeof(ChangeLogHistory), new FrameworkPropertyMetadata(11.5,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Every property registered through this helper re-renders the control when it changes; none
    /// of them triggers a new measure.
    /// </summary>
    static DependencyProperty Register<T>(string name, T fallback) => DependencyProperty.Register(name,
        typeof(T), typeof(ChangeLogHistory), new FrameworkPropertyMetadata(fallback,
            FrameworkPropertyMetadataOptions.AffectsRender));

    // The inset to the left of the first day's tick.
    const double Lead = 14;
    // The room kept free to the right, where "Now" is.
    const double MinTail = 26;
    // The widest a day gets, so a few days do not stretch across the whole strip.
    const double MaxColumn = 190;
    // The most one held change raises the line.
    const double MaxStep = 9;
    // The gap between the axis and the labels under it, and between a tick and its label.
    const double LabelGap = 5;

    public System.Collections.IEnumerable? Events
    {
        get => (System.Collections.IEnumerable?)GetValue(EventsProperty); set => SetValue(EventsProperty, value);
    }
    public Brush? High { get => (Brush?)GetValue(HighProperty); set => SetValue(HighProperty, value); }
    public Brush? Rest { get => (Brush?)GetValue(RestProperty); set => SetValue(RestProperty, value); }
    public Brush? Tick { get => (Brush?)GetValue(TickProperty); set => SetValue(TickProperty, value); }
    public double Spill { get => (double)GetValue(SpillProperty); set => SetValue(SpillProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public FontFamily? FontFamily { get => (FontFamily?)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }
    public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

    public ChangeLogHistory()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
    }

    // The level now: the changes summed in order, never below zero. The same sum the line is drawn from,
    // and what the screen reader is told.
    int LevelNow => Sorted().Aggregate(0, (level, e) => Math.Max(level + e.Delta, 0));

    /// <summary>
    /// Builds a new sorted list on each call, and an empty one when Events is null. OrderBy is
    /// stable, so events with the same At keep their input order.
    /// </summary>
    List<ChangeLogEvent> Sorted() =>
        Events?.OfType<ChangeLogEvent>().OrderBy(e => e.At).ToList() ?? new List<ChangeLogEvent>();

    protected override void OnRender(DrawingContext dc)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Nothing is drawn unless the width exceeds Lead plus MinTail, which is 40 px.
        if (width <= Lead + MinTail || height <= 0) return;

        var events = Sorted();
        var full = Math.Max(Thickness, 0.5);
        var half = full / 2;
        // The height of one label line, rounded up: a FontSize of 11.5 gives 15. In a 60 px tall
        // control with a pen of 2, the axis lands at floor(60 − 15 − 5 − 1) = 39.
        var lineHeight = Math.Ceiling(FontSize * 1.25);
        var floor = Math.Floor(height - lineHeight - LabelGap - half);
        var top = half + 1;

        // The level after each change, never below zero.
        var levels = new List<int>(events.Count);
        var level = 0;
        // For example, deltas of +1, +1, −3, +1 give levels 1, 2, 0, 1. A release beyond zero is
        // dropped rather than carried.
        foreach (var e in events) levels.Add(level = Math.Max(level + e.Delta, 0));

        // The line cannot step more than the band is tall, and the highest level has to fit in the band too.
        var tallest = Math.Max(levels.Count == 0 ? 1 : levels.Max(), 1);
        // With floor 39, top 2 and a highest level of 2, the band allows 18.5 per level, so step
        // is capped at 9. In a band too short for the tallest level, step still stays at least 1
        // px.
        var step = Math.Max(Math.Min(MaxStep, (floor - top) / tallest), 1);
        var days = events.Select(e => e.At.Date).Distinct().ToList();
        // Only days that have events get a column, in time order. A 300 px wide control with 2
        // days gives min(190, 260 / 2) = 130.
        var column = days.Count == 0 ? 0 : Math.Min(MaxColumn, (width - Lead - MinTail) / days.Count);
        var typeface = new Typeface(FontFamily!, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Func<int, double> Y = level => Math.Round(floor - level * step);
        Func<DateTime, double> X = at =>
        {
            // Keeping the time of day within 6% to 94% of the column holds events near midnight
            // off the day ticks. An event at 18:00 on the second day, with column 130, lands at
            // round(14 + 1.75 × 130) = 242.
            var time = Math.Clamp(at.TimeOfDay.TotalHours / 24, 0.06, 0.94);
            return Math.Round(Lead + (days.IndexOf(at.Date) + time) * column);
        };
        Func<string, FormattedText> Text = text => new FormattedText(text, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, typeface, FontSize, Foreground!, dpi);

        // A step line: the level before a change holds up to that change; at it the line steps to the new one.
        var curve = new List<Point> { new Point(0, Y(0)) };
        for (var i = 0; i < events.Count; i++)
        {
            var x = X(events[i].At);
            var previous = i == 0 ? 0 : levels[i - 1];
            if (Math.Abs(curve[^1].X - x) > 0.5) curve.Add(new Point(x, Y(previous)));
            if (levels[i] != previous) curve.Add(new Point(x, Y(levels[i])));
        }
        // Carries the last level on to the right edge.
        curve.Add(new Point(width, curve[^1].Y));

        // Under the line, a fill in the high colour at Spill's strength that fades out towards the axis.
        if (Spill > 0 && High is SolidColorBrush up)
        {
            var color = up.Color;
            if (levels.Count > 0 && events.Count > 0)
            {
                var belt = new StreamGeometry();
                using (var g = belt.Open())
                {
                    // A closed figure that runs along the curve and back along the axis.
                    g.BeginFigure(new Point(0, Y(0)), true, true);
                    g.PolyLineTo(curve, false, false);
                    g.LineTo(new Point(width, Y(0)), false, false);
                }
                belt.Freeze();
                var gradient = new LinearGradientBrush(Color.FromArgb((byte)(255 * Math.Clamp(Spill, 0, 1)), color.R, color.G, color.B),
                    Color.FromArgb(0, color.R, color.G, color.B), 90)
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint = new Point(0, Math.Min(Y(tallest), Y(0) - 36)),
                    EndPoint = new Point(0, Y(0)),
                };
                gradient.Freeze();
                dc.DrawGeometry(gradient, null, belt);
            }
        }

        // "Now" at the far right, under the axis.
        var foot = floor + half + LabelGap;
        var now = Text(L.T("Now"));
        dc.DrawText(now, new Point(width - now.Width, foot));

        // A tick under the axis where each day starts, right to left, with the day's name beside it where it
        // fits without running into the name to its right or into "Now".
        var limit = width - now.Width - 10;
        var tick = new Pen(Tick, 1) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
        tick.Freeze();
        for (var i = days.Count - 1; i >= 0; i--)
        {
            var x = Math.Round(Lead + i * column);
            var snap = new GuidelineSet(new[] { x, x + 1 }, null);
            snap.Freeze();
            dc.PushGuidelineSet(snap);
            // The guidelines at x and x + 1, with the line drawn at x + 0.5, make the 1 px tick
            // fill exactly one device pixel column.
            dc.DrawLine(tick, new Point(x + 0.5, floor + half + 2), new Point(x + 0.5, floor + half + 6));
            dc.Pop();

            var label = Text(DayName(days[i]));
            if (x + LabelGap + label.Width > limit) continue;
            dc.DrawText(label, new Point(x + LabelGap, foot));
            limit = x - 8;
        }

        // Snapped to device pixels along the axis. Flat runs on the axis take the rest pen, above it the high
        // pen, trimmed by half the pen at the joins; each step is a vertical with a guideline of its own.
        var axisSnap = new GuidelineSet(null, new[] { Y(0) - half, Y(0) + half });
        axisSnap.Freeze();
        dc.PushGuidelineSet(axisSnap);
        var rest = Flat(Rest, full);
        var high = Flat(High, full);
        var axis = Y(0);
        for (var i = 1; i < curve.Count; i++)
        {
            var (a, b) = (curve[i - 1], curve[i]);
            if (Math.Abs(a.Y - b.Y) < 0.5)
            {
                var onAxis = Math.Abs(a.Y - axis) < 0.5;
                // Runs above the axis are lengthened by half a pen at each inner end, so they
                // reach the far side of the vertical and fill its corner. Axis runs are shortened
                // instead, so they only meet the vertical's edge. The first and last runs keep
                // their ends at 0 and at the width.
                var from = i == 1 ? a.X : a.X - half;
                var to = i == curve.Count - 1 ? b.X : b.X + half;
                if (onAxis)
                {                   // the axis is trimmed the other way, or it would dash
                    from = i == 1 ? a.X : a.X + half;
                    to = i == curve.Count - 1 ? b.X : b.X - half;
                }
                if (to > from) dc.DrawLine(onAxis ? rest : high, new Point(from, a.Y), new Point(to, a.Y));
            }
            else
            {                   // a step
                // The vertical reaches half a pen past both levels, so its flat ends cover the
                // corner squares where it meets the horizontal runs.
                var (y1, y2) = (Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y));
                var rung = new GuidelineSet(new[] { a.X - half, a.X + half }, null);
                rung.Freeze();
                dc.PushGuidelineSet(rung);
                dc.DrawLine(high, new Point(a.X, y1 - half), new Point(a.X, y2 + half));
                dc.Pop();
            }
        }

        dc.Pop();
    }

    // "Today", "Yesterday", else the day and month, with the year when it is not this one.
    static string DayName(DateTime day)
    {
        // Compared with the local date; day comes from At.Date in OnRender, so both are midnight
        // values.
        var today = DateTime.Today;
        if (day == today) return L.T("Today");
        if (day == today.AddDays(-1)) return L.T("Yesterday");
        return day.ToString(day.Year == today.Year ? "d MMM" : "d MMM yyyy", ChangeWords.Dates);
    }

    /// <summary>
    /// Flat caps end a line exactly at its end points, which the half-pen trims and extensions in
    /// OnRender depend on.
    /// </summary>
    static Pen Flat(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat };
        pen.Freeze();
        return pen;
    }
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    // An image for what this is: a drawn thing with a sentence for what it shows.
    sealed class Peer(ChangeLogHistory owner) : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
    {
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.Image;
        protected override string GetClassNameCore() => nameof(ChangeLogHistory);
        /// <summary>
        /// A Name set through AutomationProperties on the control takes precedence. Otherwise the
        /// sentence comes from LevelNow, with separate text for exactly one.
        /// </summary>
        protected override string GetNameCore()
        {
            var name = System.Windows.Automation.AutomationProperties.GetName(Owner);
            if (!string.IsNullOrEmpty(name)) return name!;

            // The picture and the number say the same thing, so the number is the name.
            var level = ((ChangeLogHistory)Owner).LevelNow;
            return level switch
            {
                1 => L.T("Changes held by Pulse over time. 1 now."),
                _ => L.F($"Changes held by Pulse over time. {level} now."),
            };
        }
    }
}
