/*
 * A ListBox that marks its selection by moving the template's PART_Pill over the selected row's
 * container. Sync runs after every layout pass. It finds the container, measures the container's
 * bounds in the pill's parent, and then fades the pill in, slides it there through Motion.To,
 * jumps it, or fades it out. It remembers the last selected item, items source, placed bounds and
 * slide deadline between passes, so it can tell a new selection from a moving row. Misplaced
 * reports whether the pill currently covers the selected row.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Pulse.App;

/// <summary>
/// A list whose selection is a pill, not a row tint.
/// 选中项用一颗「药丸」标出，而不是整行变色。
///
/// The template's PART_Pill sits on a canvas beside the items. It fades in under the first
/// selected row, slides to a newly selected row, jumps when the row itself moves or resizes,
/// and fades out when no selected row is shown.
/// </summary>
public class PillListBox : ListBox
{
    /// <summary>
    /// Null until a template with PART_Pill has been applied. Sync does nothing while it is null.
    /// </summary>
    private FrameworkElement? _pill;
    private bool _placed;
    /// <summary>
    /// The selection and items source seen on the previous Sync, compared by reference to decide
    /// whether to slide.
    /// </summary>
    private object? _item, _source;
    /// <summary>
    /// A tick deadline in Environment.TickCount64 units. Until it passes, target changes slide
    /// rather than jump.
    /// </summary>
    private long _slidesUntil;
    /// <summary>
    /// The bounds most recently written or animated to. Empty when the pill is not placed.
    /// </summary>
    private Rect _target = Rect.Empty;

    public PillListBox()
    {
        // Follow the selected row after every layout pass.
        LayoutUpdated += (_, _) => Sync();
    }

    /// <summary>
    /// A new template brings a new pill, so placement state resets and the pill starts hidden.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _pill = GetTemplateChild("PART_Pill") as FrameworkElement;
        _target = Rect.Empty;
        _placed = false;
        if (_pill is not null) _pill.Opacity = 0;
    }

    private void Sync()
    {
        if (_pill is null || !IsVisible) return;

        // The container is null when the selected item has no generated row, for example when it
        // is scrolled out under virtualization.
        var current = SelectedItem is null ? null : ItemContainerGenerator.ContainerFromItem(SelectedItem) as FrameworkElement;
        if (current is not { ActualWidth: > 0 } || !current.IsDescendantOf(this)
            || VisualTreeHelper.GetParent(_pill) is not Visual canvas)
        {
            // A pill that was never placed has nothing to fade out.
            if (!_placed) return;

            // No row to stand over: the pill fades out the way it came.
            _placed = false;
            _target = Rect.Empty;
            Motion.To(_pill, OpacityProperty, 0, 120);
            return;
        }

        // The row's bounds in the pill's canvas.
        var origin = current.TransformToVisual(canvas).Transform(default);
        var target = new Rect(origin.X, origin.Y, current.ActualWidth, current.ActualHeight);

        // The pill slides only when the selection changed within the same items source.
        var animate = !ReferenceEquals(SelectedItem, _item) && ReferenceEquals(ItemsSource, _source);

        // A new items source ends any slide still running.
        if (!ReferenceEquals(ItemsSource, _source)) _slidesUntil = 0;

        // The current pair is stored only after animate was decided, so the next pass compares
        // against this one.
        (_item, _source) = (SelectedItem, ItemsSource);

        // While a slide runs, further moves slide too instead of jumping.
        if (animate) _slidesUntil = Environment.TickCount64 + 340;

        // A target within half a pixel of the last one needs no update.
        if (_placed && Near(target, _target)) return;
        _target = target;

        // Past the slide window, a moved target comes from the row itself shifting or resizing,
        // and the pill follows it at once.
        if (_placed && Environment.TickCount64 >= _slidesUntil)
        {
            // A follow or a resize: jump, don't slide.
            Place(Canvas.LeftProperty, target.X);
            Place(Canvas.TopProperty, target.Y);
            Place(FrameworkElement.WidthProperty, target.Width);
            Place(FrameworkElement.HeightProperty, target.Height);
            return;
        }

        if (!_placed)
        {
            // First placement: appear under the landing spot instead of sliding in from the
            // canvas's origin.
            Place(Canvas.LeftProperty, target.X);
            Place(Canvas.TopProperty, target.Y);
            Place(FrameworkElement.WidthProperty, target.Width);
            Place(FrameworkElement.HeightProperty, target.Height);
            _placed = true;
            Motion.To(_pill, OpacityProperty, 1, 180);
        }
        else
        {
            // Example: moving the selection from a row at y=0 to one at y=40 animates Top from 0
            // to 40 over 340. Moves during that window re-target the slide.
            Motion.To(_pill, Canvas.LeftProperty, target.X, 340, Motion.OutStrong);
            Motion.To(_pill, Canvas.TopProperty, target.Y, 340, Motion.OutStrong);
            Motion.To(_pill, FrameworkElement.WidthProperty, target.Width, 340, Motion.OutStrong);
            Motion.To(_pill, FrameworkElement.HeightProperty, target.Height, 340, Motion.OutStrong);
        }
    }

    /// <summary>
    /// Sets a value outright, dropping any animation running on it.
    /// </summary>
    private void Place(DependencyProperty property, double value)
    {
        // A running animation's value overrides the local value. Clearing it first lets the set
        // value show.
        _pill!.BeginAnimation(property, null);
        _pill.SetValue(property, value);
    }

    /// <summary>
    /// Null when the pill stands fully shown over the selected row (or there is nothing to
    /// check); otherwise a description of where it is.
    /// </summary>
    internal string? Misplaced
    {
        get
        {
            // Null here means there is nothing to check, not that the pill is in place.
            if (_pill is null || SelectedItem is null) return null;
            if (ItemContainerGenerator.ContainerFromItem(SelectedItem) is not FrameworkElement current
                || VisualTreeHelper.GetParent(_pill) is not Visual canvas) return null;
            // Anything below 0.99 counts as still fading, so the position is not checked.
            if (_pill.Opacity < 0.99) return $"has opacity {_pill.Opacity:0.00}";

            var origin = current.TransformToVisual(canvas).Transform(default);
            // Canvas.Left, Canvas.Top, Width and Height are read back as the pill currently holds
            // them. An unset value is NaN, which fails every comparison in Near.
            var placed = new Rect(Canvas.GetLeft(_pill), Canvas.GetTop(_pill), _pill.Width, _pill.Height);
            return Near(placed, new Rect(origin.X, origin.Y, current.ActualWidth, current.ActualHeight))
                ? null : $"is at {placed}, its item at {origin}";
        }
    }

    /// <summary>
    /// Each edge and size must be within half a pixel. Any NaN makes the result false.
    /// </summary>
    private static bool Near(Rect a, Rect b) =>
        Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5
        && Math.Abs(a.Width - b.Width) < 0.5 && Math.Abs(a.Height - b.Height) < 0.5;
}
