/*
 * Every animation in the app goes through here, so one switch (Enabled, the Settings page's
 * "Animations") turns them all off: a call then lands on its end value at once and still calls back.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Pulse.App;

public static class Motion
{
    public static bool Enabled { get; set; } = true;

    /// <summary>Milliseconds of the slow movements, such as a change-log trace drawing itself.</summary>
    public static double Slow => 900;

    public static IEasingFunction Out { get; } = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });
    public static IEasingFunction OutStrong { get; } = Frozen(new QuinticEase { EasingMode = EasingMode.EaseOut });
    public static IEasingFunction InOut { get; } = Frozen(new SineEase { EasingMode = EasingMode.EaseInOut });
    public static IEasingFunction Settle { get; } = Frozen(new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 });

    /// <summary>Animates <paramref name="property"/> to <paramref name="to"/>, then calls <paramref name="on"/>.</summary>
    public static void To(IAnimatable target, DependencyProperty property, double to, double ms,
        IEasingFunction? easing = null, double delay = 0, double? from = null, Action? on = null)
    {
        if (!Enabled || ms <= 0)
        {
            target.BeginAnimation(property, null);
            ((DependencyObject)target).SetValue(property, to);
            on?.Invoke();
            return;
        }
        var animation = new DoubleAnimation(to, TimeSpan.FromMilliseconds(ms))
        {
            From = from,
            EasingFunction = easing,
            BeginTime = TimeSpan.FromMilliseconds(delay),
            FillBehavior = FillBehavior.HoldEnd
        };
        if (on is not null) animation.Completed += (_, _) => on();
        target.BeginAnimation(property, animation);
    }

    /// <summary>Fades an element in from an offset of (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public static void Arrive(FrameworkElement element, double x, double y)
    {
        if (element.RenderTransform is not TranslateTransform slide || slide.IsFrozen)
        {
            element.RenderTransform = slide = new TranslateTransform();
        }
        To(element, UIElement.OpacityProperty, 1, 260, Out, from: 0);
        To(slide, TranslateTransform.XProperty, 0, 380, OutStrong, from: x);
        To(slide, TranslateTransform.YProperty, 0, 380, OutStrong, from: y);
    }

    /// <summary>Set on an element to have it arrive as it loads.</summary>
    public static readonly DependencyProperty EnterProperty = DependencyProperty.RegisterAttached(
        "Enter", typeof(bool), typeof(Motion), new PropertyMetadata(false, OnEnterChanged));

    public static bool GetEnter(DependencyObject element) => (bool)element.GetValue(EnterProperty);

    public static void SetEnter(DependencyObject element, bool value) => element.SetValue(EnterProperty, value);

    private static void OnEnterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement element && e.NewValue is true)
        {
            element.Loaded += (_, _) => Arrive(element, 0, 12);
        }
    }

    private static IEasingFunction Frozen(EasingFunctionBase easing)
    {
        easing.Freeze();
        return easing;
    }
}
