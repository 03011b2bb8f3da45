/*
 * A ToggleButton whose template thumb, PART_Thumb, slides along a TranslateTransform held in
 * _slide. When the template is applied, the thumb snaps to its resting place with no animation.
 * After that, a check, an uncheck, a press or a release each calls Move, which animates the
 * thumb's width and its X offset together. Origin holds an optional bool. Changing it, checking or
 * unchecking all call UpdateWitness. HasOrigin, OriginOn and IsDisplaced are read-only outside
 * this class and can be set only through their private keys.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Pulse.App;

/// <summary>
/// A slide switch whose round thumb slides between the ends of its track and widens while pressed.
/// </summary>
public sealed partial class Switch : ToggleButton
{
    /// <summary>
    /// How far the checked thumb sits from the left end, 16 by default. It is read when the
    /// template is applied and on every Move, so a new value shows on the next toggle or press.
    /// </summary>
    public static readonly DependencyProperty TravelProperty =
        DependencyProperty.Register(nameof(Travel), typeof(double), typeof(Switch), new PropertyMetadata(16.0));
    public static readonly DependencyProperty IsLitProperty =
        DependencyProperty.Register(nameof(IsLit), typeof(bool), typeof(Switch), new PropertyMetadata(false));
    public static readonly DependencyProperty IsArmedProperty =
        DependencyProperty.Register(nameof(IsArmed), typeof(bool), typeof(Switch), new PropertyMetadata(false));
    public static readonly DependencyProperty IsLockedProperty =
        DependencyProperty.Register(nameof(IsLocked), typeof(bool), typeof(Switch), new PropertyMetadata(false));
    /// <summary>
    /// Where the user's own setting stood; null when there is none to show.
    /// </summary>
    public static readonly DependencyProperty OriginProperty =
        DependencyProperty.Register(nameof(Origin), typeof(bool?), typeof(Switch), new PropertyMetadata(null,
            (d, _) => ((Switch)d).UpdateWitness()));
    /// <summary>
    /// Only code holding these keys can set the values; the public properties below expose them
    /// read-only for bindings.
    /// </summary>
    private static readonly DependencyPropertyKey HasOriginKey =
        DependencyProperty.RegisterReadOnly(nameof(HasOrigin), typeof(bool), typeof(Switch), new PropertyMetadata(false));
    private static readonly DependencyPropertyKey OriginOnKey =
        DependencyProperty.RegisterReadOnly(nameof(OriginOn), typeof(bool), typeof(Switch), new PropertyMetadata(false));
    private static readonly DependencyPropertyKey IsDisplacedKey =
        DependencyProperty.RegisterReadOnly(nameof(IsDisplaced), typeof(bool), typeof(Switch), new PropertyMetadata(false));
    public static readonly DependencyProperty HasOriginProperty = HasOriginKey.DependencyProperty;
    public static readonly DependencyProperty OriginOnProperty = OriginOnKey.DependencyProperty;
    public static readonly DependencyProperty IsDisplacedProperty = IsDisplacedKey.DependencyProperty;

    private const double ThumbSize = 16;
    private const double ThumbPressed = 20;
    private readonly TranslateTransform _slide = new();
    private FrameworkElement? _thumb;

    static Switch()
    {
        // The default style is looked up under Switch rather than inherited from ToggleButton.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Switch), new FrameworkPropertyMetadata(typeof(Switch)));
    }

    public double Travel { get => (double)GetValue(TravelProperty); set => SetValue(TravelProperty, value); }
    public bool IsLit { get => (bool)GetValue(IsLitProperty); set => SetValue(IsLitProperty, value); }
    public bool IsArmed { get => (bool)GetValue(IsArmedProperty); set => SetValue(IsArmedProperty, value); }
    public bool IsLocked { get => (bool)GetValue(IsLockedProperty); set => SetValue(IsLockedProperty, value); }
    public bool? Origin { set => SetValue(OriginProperty, value); get => (bool?)GetValue(OriginProperty); }
    public bool HasOrigin => (bool)GetValue(HasOriginProperty);
    public bool OriginOn => (bool)GetValue(OriginOnProperty);
    public bool IsDisplaced => (bool)GetValue(IsDisplacedProperty);

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Without a PART_Thumb, Move returns at once and the switch has no motion.
        _thumb = GetTemplateChild("PART_Thumb") as FrameworkElement;
        if (_thumb == null) return;
        _thumb.RenderTransform = _slide;
        _thumb.Width = ThumbSize;
        _slide.BeginAnimation(TranslateTransform.XProperty, null); // a held animation would survive the set below
        // The thumb jumps straight to its resting end for the current state, with no animation.
        _slide.X = IsChecked == true ? Travel : 0;
    }

    protected override void OnChecked(RoutedEventArgs e)
    {
        base.OnChecked(e);
        // Base first, so that IsChecked already holds the new state when UpdateWitness and Move
        // read it.
        UpdateWitness();
        Move();
    }

    protected override void OnUnchecked(RoutedEventArgs e)
    {
        base.OnUnchecked(e);
        UpdateWitness();
        Move();
    }

    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsPressedChanged(e);
        // Both press and release land here, so the thumb widens as it is pressed and narrows again
        // when let go.
        Move();
    }

    /// <summary>
    /// Animates thumb width and slide together. A press is quicker than the slide back to rest.
    /// </summary>
    private void Move()
    {
        if (_thumb == null) return;
        var on = IsChecked == true;
        var width = IsPressed ? ThumbPressed : ThumbSize;
        // A pressed thumb grows toward the inside of the track, so its outer edge keeps its place at the end.
        var grow = IsPressed ? width - ThumbSize : 0;
        var x = on ? Travel - grow : 0;

        // A press takes 90 ms; the way back to rest takes 260 ms for width and 300 ms for slide.
        Motion.To(_thumb, WidthProperty, width, IsPressed ? 90 : 260, Motion.Out);
        Motion.To(_slide, TranslateTransform.XProperty, x, IsPressed ? 90 : 300, IsPressed ? Motion.Out : Motion.Settle);
    }
}
