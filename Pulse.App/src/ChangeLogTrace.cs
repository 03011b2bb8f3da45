/*
 * Draws one row's held or resting state as a vertical line with a bracket that opens to the right,
 * and moves between the two states through the private Level property. When IsActive changes on a
 * loaded control, Level is handed to Motion.To towards 1 or 0; before loading, it is simply set.
 * On Loaded, a held row may instead rise from 0 after a delay that grows with its position in the
 * enclosing ItemsControl. OnRender reads only Level, Amplitude, the insets and Thickness. It
 * cross-fades the rest stroke and the ghost out while the high bracket and its fade come in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Pulse.Core;

namespace Pulse.App;

// One row's keep-awake state, drawn as a vertical trace: a line down the row in the low colour, struck
// through in the rest colour while nothing is held, and while held a square bracket out to Amplitude in the
// high colour with a fade beneath it.
//
// No dash for the change that has not happened: one trick is enough to say it.
public sealed class ChangeLogTrace : FrameworkElement
{
    public static readonly DependencyProperty HighProperty =
        Register<Brush>(nameof(High), Brushes.White);
    public static readonly DependencyProperty LowProperty =
        Register<Brush>(nameof(Low), Brushes.Gray);
    public static readonly DependencyProperty RestProperty =
        Register<Brush>(nameof(Rest), Brushes.Gray);
    /// <summary>
    /// When null, no ghost bracket is drawn.
    /// </summary>
    public static readonly DependencyProperty GhostProperty = Register<Brush?>(nameof(Ghost), null);
    public static readonly DependencyProperty SpillProperty = Register(nameof(Spill), 0.24);
    /// <summary>
    /// How far right of the line the held bracket reaches; MeasureOverride asks for this plus
    /// Thickness.
    /// </summary>
    public static readonly DependencyProperty AmplitudeProperty = Register(nameof(Amplitude), 16.0);
    public static readonly DependencyProperty TopInsetProperty = Register(nameof(TopInset), 12.0);
    public static readonly DependencyProperty BottomInsetProperty = Register(nameof(BottomInset), 14.0);
    public static readonly DependencyProperty ThicknessProperty = Register(nameof(Thickness), 2.0);
    /// <summary>
    /// Every change of IsActive goes through OnIsActiveChanged, which decides between animating and
    /// settling.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty =
        Register(nameof(IsActive), false, (d, _) => ((ChangeLogTrace)d).OnIsActiveChanged());

    // How far this row is held, 0 at rest, 1 held. Private and animated: it follows IsActive, and the
    // drawing fades between the two states by it.
    static readonly DependencyProperty LevelProperty = Register("Level", 0.0);

    static DependencyProperty Register<T>(string name, T fallback, PropertyChangedCallback? changed = null) =>
        DependencyProperty.Register(name, typeof(T), typeof(ChangeLogTrace),
            new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender, changed));

    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }
    public Brush? High { get => (Brush?)GetValue(HighProperty); set => SetValue(HighProperty, value); }
    public Brush? Low { get => (Brush?)GetValue(LowProperty); set => SetValue(LowProperty, value); }
    public Brush? Rest { get => (Brush?)GetValue(RestProperty); set => SetValue(RestProperty, value); }
    public Brush? Ghost { get => (Brush?)GetValue(GhostProperty); set => SetValue(GhostProperty, value); }
    public double Spill { get => (double)GetValue(SpillProperty); set => SetValue(SpillProperty, value); }
    public double Amplitude { get => (double)GetValue(AmplitudeProperty); set => SetValue(AmplitudeProperty, value); }
    public double TopInset { get => (double)GetValue(TopInsetProperty); set => SetValue(TopInsetProperty, value); }
    public double BottomInset { get => (double)GetValue(BottomInsetProperty); set => SetValue(BottomInsetProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    // The stagger for the first load of a held row: the level rises from rest after 140 ms plus RiseStep for
    // each row above it, counting up to twelve. Zero, and the row comes up already settled.
    public double RiseStep { get => (double)GetValue(RiseStepProperty); set => SetValue(RiseStepProperty, value); }
    public static readonly DependencyProperty RiseStepProperty = Register(nameof(RiseStep), 0.0);

    public ChangeLogTrace()
    {
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        // Loaded is raised again each time the control rejoins a loaded tree, so OnLoaded can run
        // more than once per control.
        Loaded += (_, _) => OnLoaded();
    }

    void OnLoaded()
    {
        // A row that is not held, has no stagger, or finds Motion.Enabled false is settled at
        // once. With a RiseStep of 40, row 3 waits 140 + 3 × 40 = 260 before rising, and any row
        // from 12 down waits 620.
        if (!IsActive || RiseStep <= 0 || !Motion.Enabled) { Settle(); return; }

        // Restart the level at rest, and then up: setting the value under a running animation would leave
        // it running to its old destination.
        BeginAnimation(LevelProperty, null);
        SetValue(LevelProperty, 0.0);
        Motion.To(this, LevelProperty, 1, Motion.Slow, Motion.OutStrong,
            140 + Math.Min(IndexInList(), 12) * RiseStep);
    }

    void OnIsActiveChanged()
    {
        // The 380 here sets the length of a toggle, as opposed to the slower staggered rise on
        // load.
        if (IsLoaded) Motion.To(this, LevelProperty, IsActive ? 1 : 0, 380, Motion.InOut);
        else Settle();
    }

    void Settle()
    {
        BeginAnimation(LevelProperty, null);
        // The animation is cleared first, or it would keep hiding the value set here.
        SetValue(LevelProperty, IsActive ? 1.0 : 0);
    }

    // The index of this row's item in the nearest list above it, 0 when there is none.
    int IndexInList()
    {
        // Walks up the visual parents to the first ItemsControl. IndexOf gives −1 when DataContext
        // is not one of its items, which becomes 0; with duplicate items, the first match wins.
        for (DependencyObject? p = VisualTreeHelper.GetParent(this); p != null; p = VisualTreeHelper.GetParent(p))
            if (p is ItemsControl list)
                return Math.Max(list.Items.IndexOf(DataContext), 0);
        return 0;
    }
    /// <summary>
    /// Asks for the bracket's full width, capped at what is offered, and no height, so the row
    /// decides the height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(Amplitude + Thickness, availableSize.Width), 0);

    protected override void OnRender(DrawingContext dc)
    {
        var height = ActualHeight;
        if (height <= 0 || ActualWidth <= 0) return;

        var pen = Math.Max(Thickness, 0.5);
        var half = pen / 2;

        // Snap the line positions to device pixels, or a 1px line straddles a pixel boundary and
        // antialiases into two faint rows.
        var root = half;
        // Insets shrink on short rows so the top and bottom rules stay at least a pen away from
        // the middle. At a height of 40 with a pen of 2, top is 12 and bottom is 26.
        var top = Math.Min(TopInset, height / 2 - pen);
        var bottom = height - Math.Min(BottomInset, height / 2 - pen);
        var level = Math.Clamp((double)GetValue(LevelProperty), 0, 1);
        // The bracket's right side moves from the line out to Amplitude as level rises. With
        // Amplitude 16, a pen of 2 and level 0.5, root is 1, held is 9 and rest is 17.
        var held = root + Amplitude * level;
        var rest = root + Amplitude;
        var snap = new GuidelineSet(new[] { root - half, root + half, rest - half, rest + half },
                                    new[] { top - half, top + half, bottom - half, bottom + half });
        snap.Freeze();

        // Too short for the bracket: just the line.
        if (bottom - top < pen * 2)
        {
            dc.PushGuidelineSet(snap);
            dc.DrawLine(Flat(Low!, pen), new Point(root, 0), new Point(root, height));
            dc.Pop();
            return;
        }

        // A thin ghost of the full bracket in the Ghost colour, fading out as the level rises.
        if (level < 1 && Ghost is { } ghost)
        {
            // The ghost has its own snap set, because its 1 px pen has edges half a pixel from
            // centre, not half the main pen.
            var ghostSnap = new GuidelineSet(new[] { rest - 0.5, rest + 0.5 },
                                             new[] { top - 0.5, top + 0.5, bottom - 0.5, bottom + 0.5 });
            ghostSnap.Freeze();
            var fog = new StreamGeometry();
            using (var g = fog.Open())
            {
                // The ghost starts at the line's right edge so it does not draw over the line, and
                // it is an open, unfilled figure.
                g.BeginFigure(new Point(root + half, top), false, false);
                g.PolyLineTo(
                [
                    new Point(rest, top), new Point(rest, bottom), new Point(root + half, bottom),
                ], true, false);
            }
            fog.Freeze();
            dc.PushGuidelineSet(ghostSnap);
            dc.PushOpacity(1 - level);
            dc.DrawGeometry(null, Flat(ghost, 1), fog);
            dc.Pop();
            dc.Pop();
        }

        dc.PushGuidelineSet(snap);
        var low = Flat(Low!, pen);

        // The line above and below the bracket.
        dc.DrawLine(low, new Point(root, 0), new Point(root, top - half));
        dc.DrawLine(low, new Point(root, bottom + half), new Point(root, height));

        // The rest stroke between them, fading out as the level rises.
        if (level < 1)
        {
            dc.PushOpacity(1 - level);
            // Spanning from top − half to bottom + half, the rest stroke joins the two low
            // segments into one continuous line.
            dc.DrawLine(Flat(Rest!, pen), new Point(root, top - half), new Point(root, bottom + half));
            dc.Pop();
        }
        if (level > 0)
        {
            dc.PushOpacity(level);
            var from = root + half;
            var to = held - half;
            // The fade is drawn only once the bracket is wider than a pen. It runs horizontally,
            // transparent at the line and reaching Spill at the bracket's right side.
            if (Spill > 0 && held - root > pen && High is SolidColorBrush sb)
            {
                var c = sb.Color;
                var fade = new LinearGradientBrush(
                    Color.FromArgb(0, c.R, c.G, c.B),
                    Color.FromArgb((byte)(255 * Math.Clamp(Spill, 0, 1)), c.R, c.G, c.B), 0)
                { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(from, 0), EndPoint = new Point(to, 0) };
                fade.Freeze();
                // Fills only the area between the inner edges of the top and bottom rules.
                dc.DrawRectangle(fade, null, new Rect(new Point(from, top + half), new Point(to, bottom - half)));
            }

            // The bracket, last so it is on top of the fade.
            var bracket = new StreamGeometry();
            using (var g = bracket.Open())
            {
                // Starting at root − half lets the rules cover the full width of the line, so the
                // bracket meets its left edge.
                g.BeginFigure(new Point(root - half, top), false, false);
                g.PolyLineTo(
                [
                    new Point(held, top), new Point(held, bottom), new Point(root - half, bottom),
                ], true, false);
            }
            bracket.Freeze();
            dc.DrawGeometry(null, Flat(High!, pen), bracket);
            dc.Pop();
        }

        dc.Pop();
    }

    static Pen Flat(Brush brush, double thickness)
    {
        // Miter joins keep the bracket's corners square.
        var pen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat, LineJoin = PenLineJoin.Miter };
        pen.Freeze();
        return pen;
    }

    // The paths in this view are not content: the row's own automation peer speaks for them.
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Peer(this);
    sealed class Peer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
    {
        public Peer(ChangeLogTrace owner) : base(owner) { }
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() => System.Windows.Automation.Peers.AutomationControlType.Image;
        protected override string GetClassNameCore() => nameof(ChangeLogTrace);
        /// <summary>
        /// Returning false keeps the trace out of the content view of the automation tree.
        /// </summary>
        protected override bool IsContentElementCore() => false;
        protected override string GetNameCore()
        {
            var name = System.Windows.Automation.AutomationProperties.GetName(Owner);
            if (!string.IsNullOrEmpty(name)) return name!;
            // Falls back to a state word from IsActive rather than from the animated Level, so
            // screen readers hear the target state even mid-animation.
            return ((ChangeLogTrace)Owner).IsActive ? L.T("Held by Pulse") : L.T("As it was");
        }
    }
}
