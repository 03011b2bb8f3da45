/*
 * Draws Count rounded bars from left to right. The first Level bars use the Lit brush and the rest
 * use Unlit. With Rising on, bars step up evenly in height to BarHeight. Every property
 * re-renders, and those that change the footprint also re-measure.
 */
using System.Windows;
using System.Windows.Media;

namespace Pulse.App;

/// <summary>
/// N bars side by side — a signal strength, or a meter.
/// N 根并排的柱形——信号强度、电量，或任何一格一格递进的指标。
/// </summary>
public sealed class LevelBars : FrameworkElement
{
    /// <summary>
    /// The flag picks the metadata. Properties that change the overall size (count, bar width, gap,
    /// height) also invalidate measure.
    /// </summary>
    static DependencyProperty Register<T>(string name, T fallback,
        bool measure = false) =>
        DependencyProperty.Register(name, typeof(T), typeof(LevelBars),
            new FrameworkPropertyMetadata(fallback,
                measure ? FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender
                        : FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>How many bars are lit, from the left.</summary>
    public static readonly DependencyProperty LevelProperty = Register(nameof(Level), 0);

    /// <summary>The number of bars drawn; the unlit ones make up the rest.</summary>
    public static readonly DependencyProperty CountProperty = Register(nameof(Count), 3, true);

    /// <summary>True steps the bars up in height from left to right; false draws every bar at full height.</summary>
    public static readonly DependencyProperty RisingProperty = Register(nameof(Rising), true);

    /// <summary>A bar's width.</summary>
    public static readonly DependencyProperty BarWidthProperty = Register(nameof(BarWidth), 3.0, true);

    /// <summary>
    /// The space between neighbouring bars. There is none after the last bar.
    /// </summary>
    public static readonly DependencyProperty GapProperty = Register(nameof(Gap), 2.0, true);

    /// <summary>Full height — the tallest bar's.</summary>
    public static readonly DependencyProperty BarHeightProperty = Register(nameof(BarHeight), 11.0, true);

    /// <summary>The lit bars' colour.</summary>
    public static readonly DependencyProperty LitProperty = Register(nameof(Lit), (Brush)Brushes.White);

    public static readonly DependencyProperty UnlitProperty = Register(nameof(Unlit), (Brush)Brushes.Gray);

    public int Level
    {
        get => (int)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }
    public int Count
    {
        get => (int)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }
    public bool Rising
    {
        get => (bool)GetValue(RisingProperty);
        set => SetValue(RisingProperty, value);
    }
    public double BarWidth
    {
        get => (double)GetValue(BarWidthProperty);
        set => SetValue(BarWidthProperty, value);
    }
    public double Gap
    {
        get => (double)GetValue(GapProperty);
        set => SetValue(GapProperty, value);
    }
    public double BarHeight
    {
        get => (double)GetValue(BarHeightProperty);
        set => SetValue(BarHeightProperty, value);
    }
    public Brush? Lit
    {
        get => (Brush?)GetValue(LitProperty);
        set => SetValue(LitProperty, value);
    }
    public Brush? Unlit
    {
        get => (Brush?)GetValue(UnlitProperty);
        set => SetValue(UnlitProperty, value);
    }

    public LevelBars()
    {
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Example: 3 bars of width 3 with gap 2 give 3·3 + 2·2 = 13 wide by 11 tall. A Count of 0
    /// would give -2, which is clamped to 0.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Max(0, Count * BarWidth + (Count - 1) * Gap), BarHeight);

    protected override void OnRender(DrawingContext dc)
    {
        var count = Count;
        // A zero or negative count draws nothing.
        if (count <= 0) return;

        for (var index = 0; index < count; index++)
        {
            // Rising bars take an even share of the full height per step; all bars stand on the baseline.
            var barHeight = Rising ? Math.Round(BarHeight * (index + 1) / count) : BarHeight;
            // Bars start at 0, 5 and 10 for width 3 and gap 2. The top is BarHeight minus the
            // bar's height, so a 4-tall bar starts at y=7 and every bar ends on the same baseline.
            var rect = new Rect(index * (BarWidth + Gap), BarHeight - barHeight, BarWidth, barHeight);
            // A Level of 0 or less lights no bar. A Level at or above Count lights every bar.
            dc.DrawRoundedRectangle(index < Level ? Lit : Unlit, null, rect, 1, 1);
        }
    }
}
