/*
 * Two attached properties animate a card element through Motion.To. Dim fades the element's
 * opacity down or back up. Restate replays an entrance, a fade from transparent plus an upward
 * slide, each time the text changes from one non-null value to another on a loaded element.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Pulse.App;

/// <summary>
/// Attached motions for diagnosis cards: dimming a row, and easing in a restated sentence.
/// 诊断卡的两种动势。
/// </summary>
public static class DiagnosisMotion
{
    /// <summary>Fades the element down to a dimmed opacity, or back up to full.</summary>
    public static readonly DependencyProperty DimProperty =
        DependencyProperty.RegisterAttached("Dim", typeof(bool), typeof(DiagnosisMotion),
            new PropertyMetadata(false, OnDimChanged));

    public static bool GetDim(DependencyObject d) => (bool)d.GetValue(DimProperty);
    public static void SetDim(DependencyObject d, bool value) => d.SetValue(DimProperty, value);

    /// <summary>
    /// A target that is not a UIElement is ignored. Dimming runs on a shorter duration (140) than
    /// restoring (280), so rows fade out faster than they come back.
    /// </summary>
    private static void OnDimChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        var dim = (bool)e.NewValue;

        // Opacity, not IsEnabled: the element stays hit-testable while dimmed.
        Motion.To(element, UIElement.OpacityProperty, dim ? 0.45 : 1,
            dim ? 140 : 280);
    }

    /// <summary>The restated sentence; each change after the first eases the element in again.</summary>
    public static readonly DependencyProperty RestateProperty =
        DependencyProperty.RegisterAttached("Restate", typeof(string), typeof(DiagnosisMotion),
            new PropertyMetadata(null, OnRestateChanged));

    public static string? GetRestate(DependencyObject d) => (string?)d.GetValue(RestateProperty);
    public static void SetRestate(DependencyObject d, string? value) => d.SetValue(RestateProperty, value);

    /// <summary>
    /// Traced guards: null to "A" does nothing, "A" to "B" replays the entrance, and "B" to null
    /// does nothing. Any change before the element has loaded is also ignored.
    /// </summary>
    private static void OnRestateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Not before the element is loaded, and not when the text first arrives or is cleared.
        if (d is not FrameworkElement element || !element.IsLoaded ||
            e.OldValue is null || e.NewValue is null) return;

        // A frozen or foreign transform cannot be animated, so a fresh one takes its place.
        if (element.RenderTransform is not TranslateTransform slide || slide.IsFrozen)
            element.RenderTransform = slide = new TranslateTransform();

        // Both animations restart from fixed values: opacity from 0 and Y from 7, a downward
        // offset. The text therefore rises back into place as it appears.
        Motion.To(element, UIElement.OpacityProperty, 1, 260, from: 0);
        Motion.To(slide, TranslateTransform.YProperty, 0, 360,
            easing: Motion.OutStrong, from: 7);
    }
}
