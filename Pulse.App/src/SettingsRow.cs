/*
 * Lays out one settings row around its content with a title and an optional Detail, and plays a
 * one-time entrance when the row first loads. Detail is kept in the logical tree by hand, through
 * the property's change callback and the LogicalChildren override, and these two must stay in
 * step. The entrance is delayed by Order, so rows arrive one after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pulse.App;

/// <summary>
/// One control row in settings: a label at the left, the control (or
/// whatever extra state it needs) beside it — every control gets the
/// same geometry instead of each one floating wherever its width lands.
/// </summary>
public sealed class SettingsRow : ContentControl
{
    /// <summary>
    /// Arrival stagger per row, ms.
    /// </summary>
    private const double StepMs = 22;

    /// <summary>
    /// Arrival rise, px.
    /// </summary>
    private const double Rise = 6;

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string),
            typeof(SettingsRow), new PropertyMetadata(""));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(object),
            typeof(SettingsRow),
            new PropertyMetadata(null, (d, e) =>
            {
                SettingsRow row = (SettingsRow)d;
                // Logical-tree membership for the detail the same way
                // Content gets it through ContentControl.
                if (e.OldValue != null) row.RemoveLogicalChild(e.OldValue);
                if (e.NewValue != null) row.AddLogicalChild(e.NewValue);
            }));

    public static readonly DependencyProperty OrderProperty =
        DependencyProperty.Register(nameof(Order), typeof(int),
            typeof(SettingsRow), new PropertyMetadata(0));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Extra state shown beside the control
    /// ("copied", a link, a count).
    /// </summary>
    public object? Detail
    {
        get => GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    /// <summary>This row's place in the arrival order: later rows
    /// arrive a little later, up to the twelfth.</summary>
    public int Order
    {
        get => (int)GetValue(OrderProperty);
        set => SetValue(OrderProperty, value);
    }

    /// <summary>
    /// Content and Detail are the row's logical children.
    /// </summary>
    protected override IEnumerator LogicalChildren
    {
        // Must list exactly what was added as logical children: Content through ContentControl,
        // and Detail through its change callback.
        get
        {
            if (Content != null) yield return Content;
            if (Detail != null) yield return Detail;
        }
    }

    /// <summary>
    /// Set on the first Loaded. Loaded fires again each time the row re-enters the tree, and this
    /// flag keeps the entrance from replaying.
    /// </summary>
    private bool _arrived;

    public SettingsRow()
    {
        // The row itself never takes focus.
        Focusable = false;
        IsTabStop = false;
        Loaded += (_, _) => Arrive();
    }

    /// <summary>
    /// First display only: the row rises into place, staggered by Order.
    /// A row does not move again if the page refills around it.
    /// </summary>
    private void Arrive()
    {
        if (_arrived) return;
        // Set before the Motion.Enabled check, so a row first loaded with motion off never
        // animates later either.
        _arrived = true;
        if (!Motion.Enabled) return;
        // Example: Order 5 waits 110 ms. Order 20 is capped at 12 and waits 264 ms, as does every
        // row past the twelfth.
        double delay = Math.Min(Order, 12) * StepMs;
        TranslateTransform rise = new(0, Rise);
        RenderTransform = rise;
        // The row starts transparent and 6 px low, then both values are animated back after the
        // same delay.
        Opacity = 0;
        Motion.To(this, OpacityProperty, 1, 260, null, delay);
        Motion.To(rise, TranslateTransform.YProperty, 0, 380, Motion.OutStrong, delay);
    }
}
