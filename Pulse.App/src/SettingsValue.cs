/*
 * Shows a string value in two overlapping TextBlocks in one grid cell. _now always holds the
 * current text, and _was briefly holds the replaced text while it animates out. The Text callback
 * drives each change. The style-related properties all run Restyle, which applies the same
 * settings to both blocks so the two runs look alike during the swap. The counter _turn ties each
 * fade-out's completion to the change that started it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pulse.App;

/// <summary>
/// The one display for a live settings value — a count, a language, a
/// job's state. When the value changes, the old text fades out rising a
/// little and the new one rises into place from below: a change is
/// something to notice.
/// </summary>
public sealed class SettingsValue : Grid
{
    /// <summary>How far the runs travel on a change, px.</summary>
    private const double Travel = 7;

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string),
            typeof(SettingsValue), new PropertyMetadata("", (d, e) =>
                ((SettingsValue)d).OnTextChanged((string)e.OldValue)));

    public static readonly DependencyProperty TextStyleProperty =
        DependencyProperty.Register(nameof(TextStyle), typeof(Style),
            typeof(SettingsValue), new PropertyMetadata(null,
                (d, _) => ((SettingsValue)d).Restyle()));

    public static readonly DependencyProperty ForegroundProperty =
        DependencyProperty.Register(nameof(Foreground), typeof(Brush),
            typeof(SettingsValue), new PropertyMetadata(null,
                (d, _) => ((SettingsValue)d).Restyle()));

    public static readonly DependencyProperty AlignProperty =
        DependencyProperty.Register(nameof(Align), typeof(HorizontalAlignment),
            typeof(SettingsValue), new PropertyMetadata(HorizontalAlignment.Left,
                (d, _) => ((SettingsValue)d).Restyle()));

    public static readonly DependencyProperty TrimmingProperty =
        DependencyProperty.Register(nameof(Trimming), typeof(TextTrimming),
            typeof(SettingsValue), new PropertyMetadata(TextTrimming.None,
                (d, _) => ((SettingsValue)d).Restyle()));

    private readonly TextBlock _now = new();
    private readonly TextBlock _was;
    private readonly TranslateTransform _nowMove;
    private readonly TranslateTransform _wasMove;
    /// <summary>
    /// Incremented on every animated change. A fade-out's completion clears _was only if no later
    /// change has started since, so a quick second change does not have its leaving text wiped
    /// early.
    /// </summary>
    private int _turn;

    /// <summary>The value — replaced with a turn.</summary>
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>The runs' style — font size and brush.</summary>
    public Style? TextStyle
    {
        get => (Style?)GetValue(TextStyleProperty);
        set => SetValue(TextStyleProperty, value);
    }

    /// <summary>The runs' brush; unset means the style's own.</summary>
    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>Where the runs sit — Right for a display column.</summary>
    public HorizontalAlignment Align
    {
        get => (HorizontalAlignment)GetValue(AlignProperty);
        set => SetValue(AlignProperty, value);
    }

    /// <summary>Trimming for both runs — a capped column passes
    /// TextTrimming.CharacterEllipsis.</summary>
    public TextTrimming Trimming
    {
        get => (TextTrimming)GetValue(TrimmingProperty);
        set => SetValue(TrimmingProperty, value);
    }

    public SettingsValue()
    {
        // _was starts invisible and ignores the mouse, so between changes only _now is seen and
        // clicked.
        _was = new TextBlock { IsHitTestVisible = false, Opacity = 0 };
        _nowMove = new TranslateTransform();
        _wasMove = new TranslateTransform();
        // The leaving run rises past the box; let it draw there.
        ClipToBounds = false;
        _now.RenderTransform = _nowMove;
        _was.RenderTransform = _wasMove;
        // Added before _now, so the arriving run draws above the leaving one.
        Children.Add(_was);
        Children.Add(_now);
    }

    private void Restyle()
    {
        foreach (TextBlock run in new[] { _now, _was })
        {
            run.Style = TextStyle;
            run.HorizontalAlignment = Align;
            run.TextTrimming = Trimming;
            // Clearing the local value, rather than setting one, lets the brush from TextStyle
            // apply, since a local value would override the style's setter.
            if (Foreground is Brush brush) run.Foreground = brush;
            else run.ClearValue(TextBlock.ForegroundProperty);
        }
    }

    private void OnTextChanged(string old)
    {
        // The shown text updates even when the change is not animated.
        _now.Text = Text;
        // There is no animation while the control is unloaded or hidden, when motion is off, for
        // the first value (old text null or empty), or when the text did not change.
        if (!IsLoaded || !IsVisible || !Motion.Enabled ||
            string.IsNullOrEmpty(old) || old == Text) return;
        int turn = ++_turn;
        _was.Text = old;
        // The replaced run is out before the new one has arrived —
        // two overlapping sentences read as a bug, not a change.
        Motion.To(_was, OpacityProperty, 0, 140, from: 1,
            on: () => { if (turn == _turn) _was.Text = ""; });
        // Example: the old run fades over 140 ms while rising from 0 to -7 px. The new run fades
        // in over 220 ms while rising from 7 px to 0 over 320 ms.
        Motion.To(_wasMove, TranslateTransform.YProperty, -Travel,
            140, Motion.InOut, from: 0);
        // The new run fades in and rises from below.
        Motion.To(_now, OpacityProperty, 1, 220, from: 0);
        Motion.To(_nowMove, TranslateTransform.YProperty, 0, 320,
            Motion.OutStrong, from: Travel);
    }
}
