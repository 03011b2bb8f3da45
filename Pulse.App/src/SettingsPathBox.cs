/*
 * Keeps a read-only path textbox showing as much of its path as fits. Every text change, resize or
 * TextInset change runs Trim, which measures the path in the box's own font; when the path is too
 * wide, Trim takes the longest shortened form Shorten can find. The result goes into the read-only
 * TrimmedText and IsTrimmed properties, while Text keeps the full path. Focus handling makes one
 * click select the whole path.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace Pulse.App;

/// <summary>
/// The one widget for a path anywhere in settings — a read-only textbox
/// that NEVER pushes its parent wider, however long the path, and always
/// shows AS MUCH of the path as fits. When narrower than the text it
/// keeps the drive letter and as much of the tail as fits with '…' in
/// the gap (the file name is the part that matters). Copyable.
///
/// Why a widget and not per caller: the naive fix is TextTrimming, and
/// that is wrong for EVERY path — it cuts at the END, so a trimmed path
/// loses exactly what tells you which file it is. Every path a caller
/// has to remember to set up again is a path someone forgets, so this
/// is the one place.
/// </summary>
public sealed class SettingsPathBox : TextBox
{
    // '…' literally, never '...'.
    private const string Gap = "…";

    /// <summary>
    /// Read-only keys: only Trim can set TrimmedText and IsTrimmed, so other code can read them but
    /// not write them.
    /// </summary>
    private static readonly DependencyPropertyKey TrimmedTextKey =
        DependencyProperty.RegisterReadOnly(
            nameof(TrimmedText), typeof(string), typeof(SettingsPathBox),
            new PropertyMetadata(""));

    private static readonly DependencyPropertyKey IsTrimmedKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsTrimmed), typeof(bool), typeof(SettingsPathBox),
            new PropertyMetadata(false));

    public static readonly DependencyProperty TrimmedTextProperty =
        TrimmedTextKey.DependencyProperty;
    public static readonly DependencyProperty IsTrimmedProperty =
        IsTrimmedKey.DependencyProperty;

    public static readonly DependencyProperty TextInsetProperty =
        DependencyProperty.Register(nameof(TextInset), typeof(double),
            typeof(SettingsPathBox), new PropertyMetadata(24.0,
                (d, _) => ((SettingsPathBox)d).Trim()));

    /// <summary>What the box shows: the path, or as much of it as fits.</summary>
    public string TrimmedText => (string)GetValue(TrimmedTextProperty)!;

    /// <summary>True when the shown text is shorter than the path.</summary>
    public bool IsTrimmed => (bool)GetValue(IsTrimmedProperty);

    /// <summary>
    /// Horizontal room the template keeps around the inner text field,
    /// taken off the width before the path is fitted; 24 by default.
    /// </summary>
    public double TextInset
    {
        get => (double)GetValue(TextInsetProperty);
        set => SetValue(TextInsetProperty, value);
    }

    public SettingsPathBox()
    {
        // NoWrap keeps the path on one line, so its width alone decides whether it fits.
        IsReadOnly = true;
        IsUndoEnabled = false;
        AcceptsReturn = false;
        TextWrapping = TextWrapping.NoWrap;
        ContextMenu = null;

        // Re-fit whenever the width changes.
        SizeChanged += (_, _) => Trim();
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        Trim();
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // One click selects the whole path for copying, like a folder link.
        if (!IsKeyboardFocusWithin)
        {
            Focus();
            // Marking the press handled stops the textbox from turning it into a caret placement,
            // which would undo the select-all done in OnGotKeyboardFocus.
            e.Handled = true;
        }
        base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        SelectAll();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        // Drop the selection and show the start of the path again.
        Select(0, 0);
        ScrollToHome();
    }

    private void Trim()
    {
        string full = Text ?? "";
        double room = ActualWidth - TextInset;  // un-laid-out: cannot tell, show all
        // Example: ActualWidth 300 leaves 276. A path measuring 250 is shown whole and IsTrimmed
        // is false, while one measuring 400 goes to Shorten.
        string shown = room <= 0 || Fits(full, room)
            ? full
            : Shorten(full, room);
        SetValue(TrimmedTextKey, shown);
        SetValue(IsTrimmedKey, shown != full);
    }

    private bool Fits(string text, double room) => WidthOf(text) <= room;

    /// <summary>Pixel width of <paramref name="text"/> in this element's
    /// font — the same measure the renderer lays out with.</summary>
    private double WidthOf(string text)
    {
        // PixelsPerDip from the current DPI keeps this measure in step with the rendered text on
        // scaled displays.
        FormattedText layout = new(text, CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
            FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        return layout.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// The biggest piece that fits: the drive and the most of the tail
    /// that still fit beside the gap when the path has folders, otherwise
    /// a middle cut.
    /// </summary>
    private string Shorten(string path, double room)
    {
        // Example: 'C:\Data\Logs\Run\out.txt' gives five pieces. The loop tries 'C:\…\out.txt',
        // then 'C:\…\Run\out.txt', then 'C:\…\Logs\Run\out.txt', keeping the last that fits, so
        // pieces[1] always falls in the gap.
        string[] pieces = path.Split('\\');
        if (pieces.Length > 2)
        {
            string? shown = null;
            for (int from = 1; from < pieces.Length - 1; from++)
            {
                string candidate = pieces[0] + "\\" + Gap + "\\" +
                                   string.Join('\\', pieces[^from..]);
                // Each longer tail is wider, so the first miss ends the search.
                if (!Fits(candidate, room)) break;
                shown = candidate;
            }
            // If even the drive plus the last piece is too wide, or there are no folders,
            // characters are cut instead.
            if (shown != null) return shown;
        }
        // Keeps total characters, a third at the head and the rest at the tail, one fewer per try.
        // A 30-character path first keeps 9 + 20, and the last try, total 3, keeps 1 + 2; if none
        // fits, only the gap is shown.
        for (int total = path.Length - 1; total > 2; total--)
        {
            int head = total / 3;
            string candidate = path[..head] + Gap + path[^(total - head)..];
            if (Fits(candidate, room)) return candidate;
        }
        return Gap;
    }
}
