/*
 * Animates the rows of an items list into place on that list's first fill, and fades a row's note
 * when its text changes. Setting Arrive hooks the row's Loaded. On load the row walks up to its
 * nearest ItemsControl and stamps that list with a tick time the first time round; a later Reset
 * of the list's items restamps it. A row animates only while the stamp is under 600 ms old and its
 * item sits at index 0 to 9; any other row is left as it is. The Note property fades a loaded
 * element from 0.25 to full opacity when its text changes from one non-empty value to another. All
 * motion goes through Motion.To and is skipped when Motion.Enabled is false.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pulse.App;

/// <summary>
/// Brings the Startup rows in the first time a list of them fills: top to bottom, 16 ms apart, only for the first
/// rows, and not again once the fill is stale. Also fades a row's note when it changes.
/// </summary>
public static class StartupRows
{
    public static readonly DependencyProperty ArriveProperty =
        DependencyProperty.RegisterAttached("Arrive", typeof(bool), typeof(StartupRows),
            new PropertyMetadata(false, OnArriveChanged));

    public static bool GetArrive(DependencyObject d) => (bool)d.GetValue(ArriveProperty);
    public static void SetArrive(DependencyObject d, bool value) => d.SetValue(ArriveProperty, value);

    /// <summary>The last row index that gets the staggered arrival.</summary>
    private const int FirstScreen = 9;

    /// <summary>The delay between neighbouring rows.</summary>
    private const double StepMs = 16;

    /// <summary>
    /// A row only arrives in motion while its list's fill is this fresh; a row loaded any later (scrolling, a late
    /// item) just appears in place.
    /// </summary>
    private const long FreshMs = 600;

    /// <summary>
    /// Tick time at which the list's current fill began, kept on the ItemsControl so all its rows
    /// read the same value; 0 means the list has not been stamped yet.
    /// </summary>
    private static readonly DependencyProperty FilledAtProperty =
        DependencyProperty.RegisterAttached("FilledAt", typeof(long), typeof(StartupRows), new PropertyMetadata(0L));

    /// <summary>Hooks the row's Loaded while Arrive is on.</summary>
    private static void OnArriveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement row) return;
        row.Loaded -= OnRowLoaded; // never attach twice
        if ((bool)e.NewValue) row.Loaded += OnRowLoaded;
    }

    private static void OnRowLoaded(object sender, RoutedEventArgs e)
    {
        var row = (FrameworkElement)sender;
        // Rows outside any ItemsControl, and every row while Motion.Enabled is false, keep their
        // plain layout and full opacity.
        if (!Motion.Enabled || ListOf(row) is not { } list) return;

        // Stamp the list only once, on its first fill: later loads of the same list keep the stamp, so its own rows
        // are the ones told apart from everything which comes along long after.
        var stamp = (long)list.GetValue(FilledAtProperty);
        // A Reset writes a fresh tick and never zero, so this branch, and the handler it attaches,
        // run once per list.
        if (stamp == 0)
        {
            stamp = Environment.TickCount64;
            list.SetValue(FilledAtProperty, stamp);
            // A rebuild begins again, so the next fill of that list is a fill too, not a one-off arrival after it.
            ((INotifyCollectionChanged)list.Items).CollectionChanged += (_, change) =>
            {
                if (change.Action == NotifyCollectionChangedAction.Reset)
                    list.SetValue(FilledAtProperty, Environment.TickCount64);
            };
        }
        // Example: stamp at 10,000 ms; a row loading at 10,450 is 450 ms in and animates, one
        // loading at 10,700 is 700 ms in and appears in place.
        if (Environment.TickCount64 - stamp > FreshMs) return;

        // Place the row in its list, found by walking out of its own cell.
        var index = list.Items.IndexOf(row.DataContext);
        if (index is < 0 or > FirstScreen) return;
        // Index 3 waits 48 ms; index 9, the last to move, waits 144 ms.
        var delay = index * StepMs;

        // The row starts 6 px low and invisible, and both animations share one delay; this
        // replaces any RenderTransform the row already had.
        var rise = new TranslateTransform(0, 6);
        row.RenderTransform = rise;
        row.Opacity = 0;
        Motion.To(row, UIElement.OpacityProperty, 1, 220, null, delay);
        Motion.To(rise, TranslateTransform.YProperty, 0, 340, Motion.OutStrong, delay);
    }

    /// <summary>
    /// The search starts at the row's parent and takes the nearest ItemsControl, so a row inside a
    /// nested list belongs to the inner list.
    /// </summary>
    private static ItemsControl? ListOf(DependencyObject element)
    {
        for (var current = VisualTreeHelper.GetParent(element); current != null; current = VisualTreeHelper.GetParent(current))
            if (current is ItemsControl list) return list;
        return null;
    }

    // The fade on a change of note --------------------------------------------------------------------------

    /// <summary>
    /// Fades a row's note in place when it changes from one text to another, so a new verdict turns rather than
    /// jumps.
    /// </summary>
    public static readonly DependencyProperty NoteProperty =
        DependencyProperty.RegisterAttached("Note", typeof(string), typeof(StartupRows),
            new PropertyMetadata(null, OnNoteChanged));

    public static string? GetNote(DependencyObject d) => (string?)d.GetValue(NoteProperty);
    public static void SetNote(DependencyObject d, string? value) => d.SetValue(NoteProperty, value);

    private static void OnNoteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // First placement fades nothing: a row scrolling into view is not its note changing, and fading from nothing
        // would just read as the arrival again.
        if (d is not FrameworkElement note || !note.IsLoaded) return;
        // A change to or from null or empty text is not faded; only a change from one text to
        // another is.
        if (string.IsNullOrEmpty(e.OldValue as string) || string.IsNullOrEmpty(e.NewValue as string)) return;

        // Opacity drops at once to 0.25 and climbs back to 1 over 320 ms.
        Motion.To(note, UIElement.OpacityProperty, 1, 320, null, delay: 0, from: 0.25);
    }
}
