/*
 * Lays out a lead child and a side child either as two columns or one above the other, deciding
 * from the available width on each measure pass. MeasureOverride builds a Plan, keeps it in _plan
 * and measures every child at its column width with unbounded height. ArrangeOverride reuses that
 * stored plan and the children's desired heights, so it relies on measure having run first. Child
 * index 1 is the side, and every other child stacks in the lead column.
 */
using System.Windows;
using System.Windows.Controls;

namespace Pulse.App;

/// A settings pane's two columns, laid out by exactly one rule: while there is
/// room for LeadMin plus the gap plus SideMin, the lead and the rest sit side by
/// side; otherwise they stack. Being a Panel, not a Grid, is the point: Grid
/// sizes both columns every pass (Auto answers an Infinity width with the
/// paragraph's unwrapped width), so no proportional clamp — MaxWidth included —
/// can hold the editor under a four-line title; and Panel stacking, unlike
/// StackPanel, is not required to measure children with unbounded width. Each
/// child is measured exactly once, against the plan, in MeasureOverride.
public sealed class SettingsColumns : Panel
{
    /// <summary>
    /// Every property is AffectsMeasure, so changing any bound re-plans the layout. The minima
    /// decide when to stack, the maxima cap the column widths, and StackMax caps the side's width
    /// only while stacked.
    /// </summary>
    public static readonly DependencyProperty LeadMinProperty = Register(nameof(LeadMin), 0);
    public static readonly DependencyProperty LeadMaxProperty = Register(nameof(LeadMax), double.PositiveInfinity);
    public static readonly DependencyProperty SideMinProperty = Register(nameof(SideMin), 0);
    public static readonly DependencyProperty SideMaxProperty = Register(nameof(SideMax), double.PositiveInfinity);
    public static readonly DependencyProperty StackMaxProperty = Register(nameof(StackMax), double.PositiveInfinity);
    public static readonly DependencyProperty GapProperty = Register(nameof(Gap), 48);
    public static readonly DependencyProperty StackGapProperty = Register(nameof(StackGap), 0);

    private static DependencyProperty Register(string name, double fallback) =>
        DependencyProperty.Register(name, typeof(double), typeof(SettingsColumns), new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double LeadMin { get => (double)GetValue(LeadMinProperty); set => SetValue(LeadMinProperty, value); }
    public double LeadMax { get => (double)GetValue(LeadMaxProperty); set => SetValue(LeadMaxProperty, value); }
    public double SideMin { get => (double)GetValue(SideMinProperty); set => SetValue(SideMinProperty, value); }
    public double SideMax { get => (double)GetValue(SideMaxProperty); set => SetValue(SideMaxProperty, value); }
    public double StackMax { get => (double)GetValue(StackMaxProperty); set => SetValue(StackMaxProperty, value); }
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }
    public double StackGap { get => (double)GetValue(StackGapProperty); set => SetValue(StackGapProperty, value); }

    private Plan _plan;

    private Plan PlanFor(double available)
    {
        // Unbounded width is replaced by the widest side-by-side layout, or by 1200 when either
        // maximum is itself unbounded.
        if (double.IsInfinity(available)) available = LeadMax + Gap + SideMax;
        if (double.IsInfinity(available)) available = 1200;
        // Fewer than two children always stack, and so does any width below both minima plus the
        // gap. When stacked, Side holds the side's width, capped by StackMax instead of SideMax.
        if (InternalChildren.Count < 2 || available < LeadMin + Gap + SideMin)
            return new Plan(Beside: false, Math.Min(available, LeadMax), Math.Min(available, StackMax));

        // The lead takes all it can while leaving SideMin, and the side gets the rest up to
        // SideMax. With 900 available, Gap 48, SideMin 300 and LeadMax 500, lead is 500 and side
        // is min(SideMax, 352).
        double lead = Math.Min(LeadMax, available - Gap - SideMin);
        double side = Math.Min(SideMax, available - Gap - lead);
        return new Plan(Beside: true, lead, side);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The plan is stored because ArrangeOverride reuses it rather than re-planning from its
        // final size.
        var plan = _plan = PlanFor(availableSize.Width);
        double stacked = 0, side = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            double width = i == 1 ? plan.Side : plan.Lead;
            child.Measure(new Size(width, double.PositiveInfinity));
            // Index 0 and any children from index 2 on add their heights to the lead column.
            if (i == 1) side = child.DesiredSize.Height;
            else stacked += child.DesiredSize.Height;
        }
        // Side by side, the panel is as tall as the taller column.
        if (plan.Beside) return new Size(plan.Lead + Gap + plan.Side, Math.Max(stacked, side));

        double stackedWidth = Math.Max(plan.Lead, InternalChildren.Count >= 2 ? plan.Side : 0);
        // StackGap is added only when the side has height, so a collapsed side leaves no gap.
        // ArrangeOverride applies the same rule.
        double gap = InternalChildren.Count >= 2 && side > 0 ? StackGap : 0;
        return new Size(stackedWidth, stacked + gap + side);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var plan = _plan;
        double y = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            double height = child.DesiredSize.Height;
            // Side by side, the side starts at the top, right of the lead and the gap, while
            // children past index 1 continue down the lead column below index 0.
            if (i == 1 && plan.Beside)
            {
                child.Arrange(new Rect(plan.Lead + Gap, 0, plan.Side, Math.Max(height, 0)));
            }
            else
            {
                if (i == 1 && height > 0) y += StackGap;
                // When stacked, the side sits between child 0 and any later children, at its own
                // width.
                child.Arrange(new Rect(0, y, i == 1 ? plan.Side : plan.Lead, height));
                y += height;
            }
        }
        return finalSize;
    }

    private readonly record struct Plan(bool Beside, double Lead, double Side);
}
