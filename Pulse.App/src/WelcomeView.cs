/*
 * Drives the sign-in form where binding cannot reach: the password boxes, keyboard focus, the
 * waiting bar and the window itself. It attaches to whichever WelcomeViewModel becomes the
 * DataContext and listens for its Step changes and its Cleared and Returned events. A masked
 * PasswordBox and a plain TextBox hold one password between them. Whichever box is showing pushes
 * its text into the model's Password, and a flag stops the two boxes echoing the value back to
 * each other. When the model forgets the password, both boxes are emptied and the mask comes back.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Pulse.Core;

namespace Pulse.App;

public partial class WelcomeView
{
    /// <summary>
    /// The model currently attached, or null while the DataContext is something else.
    /// </summary>
    private WelcomeViewModel _welcome;
    /// <summary>
    /// True while one box writes into the other, so the change events that write raises are
    /// ignored.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// True while the plain TextBox shows the password instead of the mask.
    /// </summary>
    private bool _plain;

    public WelcomeView()
    {
        InitializeComponent();
        // A DataContext that is not a WelcomeViewModel arrives as null, which only detaches the
        // previous model.
        DataContextChanged += (_, e) => Attach(e.NewValue as WelcomeViewModel);
        IsVisibleChanged += (_, _) => OnShownOrHidden();
    }

    private void Attach(WelcomeViewModel welcome)
    {
        // Handlers are removed from the old model first, or its events would keep moving and
        // clearing this view after it is replaced.
        if (_welcome != null)
        {
            _welcome.PropertyChanged -= OnChanged;
            _welcome.Cleared -= Clear;
            _welcome.Returned -= ComeToFront;
        }

        _welcome = welcome;
        if (_welcome == null) return;
        _welcome.PropertyChanged += OnChanged;
        _welcome.Cleared += Clear;
        _welcome.Returned += ComeToFront;
    }

    private void OnChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only a Step change passes; the all-properties notification the model raises has an empty
        // name and is ignored here.
        if (e.PropertyName != nameof(WelcomeViewModel.Step)) return;
        Motion.Arrive(Form, 0, 22);
        // Entering or leaving the google step starts or stops the waiting bar.
        RunWait();
        FocusFirst();
    }

    private void OnShownOrHidden()
    {
        // This runs before the visibility check, so hiding the view also stops the waiting bar.
        RunWait();
        if (!IsVisible) return;
        Motion.Arrive(Form, 18, 0);
        FocusFirst();
    }

    private void FocusFirst()
    {
        // Queued at Input priority, so it runs after pending binding updates have shown or hidden
        // the boxes for the new step.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsVisible || _welcome == null) return;
            // An email that is already filled in is skipped, so focus moves on to the password box
            // that is showing.
            if (_welcome.HasCode) CodeBox.Focus();
            else if (_welcome.HasEmail && EmailBox.Text.Length == 0) EmailBox.Focus();
            else if (_welcome.HasPassword) (_plain ? (UIElement)PlainBox : PasswordBox).Focus();
        }, DispatcherPriority.Input);
    }

    private void RunWait()
    {
        // The bar is 110 wide inside the 330-wide form, so it slides from -110, just out of sight
        // on the left, to 330, past the right edge, once every 1200 ms.
        Loop(WaitMove, IsVisible && _welcome is { IsWaiting: true },
             from: -110, to: 330, ms: 1200, pauseMs: 0);
    }

    private static void Loop(System.Windows.Media.TranslateTransform move, bool on,
        double from, double to, double ms, double pauseMs)
    {
        // Passing a null animation removes any running loop and returns X to its base value.
        if (!on || !Motion.Enabled)
        {
            move.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, null);
            return;
        }

        // One cycle lasts ms plus pauseMs; with the 1200 and 0 used here, that is 1.2 seconds,
        // repeated forever.
        var animation = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            Duration = TimeSpan.FromMilliseconds(ms + pauseMs),
        };
        // At time zero the bar jumps straight to from, so every cycle restarts at the same place.
        animation.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(
            from, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
        // The bar eases to `to` at ms and stays there for any remaining pauseMs.
        animation.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(
            to, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)),
            Motion.InOut));
        move.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, animation);
    }

    // The mask and the visible text are the same, so they hand the value to
    // each other, and the flag stops the switch bouncing it back.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => Take(PasswordBox.Password);
    private void OnPlainChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Take(PlainBox.Text);

    private void Take(string text)
    {
        // Setting PasswordBox.Password below raises PasswordChanged again, and this return ends
        // that echo.
        if (_syncing) return;
        _syncing = true;
        // Only the plain box's text needs copying back; the mask is the source whenever it is
        // showing.
        if (_plain) PasswordBox.Password = text;
        if (_welcome != null) _welcome.Password = text;
        _syncing = false;
    }

    private void OnShowPassword(object sender, RoutedEventArgs e)
    {
        _plain = !_plain;
        // Writing PlainBox.Text would otherwise raise TextChanged and push the same value through
        // Take.
        _syncing = true;
        // Take the typing along, or the box would clear as it changed hands.
        PlainBox.Text = _plain ? PasswordBox.Password : "";
        _syncing = false;
        // Both boxes share one grid cell, so exactly one of them is visible at a time.
        PlainBox.Visibility = _plain ? Visibility.Visible : Visibility.Collapsed;
        PasswordBox.Visibility = _plain ? Visibility.Collapsed : Visibility.Visible;
        ShowButton.Content = L.T(_plain ? "Hide" : "Show");
        (_plain ? (UIElement)PlainBox : PasswordBox).Focus();
        // Puts the caret at the end, so typing continues after the existing text instead of before
        // it.
        if (_plain) PlainBox.CaretIndex = PlainBox.Text.Length;
    }

    private void Clear()
    {
        // Switching back to the mask first also empties the plain box, so the next form starts
        // masked.
        if (_plain) OnShowPassword(this, new RoutedEventArgs());
        // The flag keeps these clears from writing into the model, which has already emptied its
        // own password.
        _syncing = true;
        PasswordBox.Clear();
        PlainBox.Clear();
        _syncing = false;
        // Focus is restored only while the form is still open; after a finish or skip nothing is
        // focused.
        if (_welcome?.IsOpen == true) FocusFirst();
    }

    private void OnMinimize(object sender, RoutedEventArgs e)
        => Window.GetWindow(this).WindowState = WindowState.Minimized;

    private void OnClose(object sender, RoutedEventArgs e) => Window.GetWindow(this).Close();

    private void OnFieldKey(object sender, KeyEventArgs e)
    {
        // Enter acts like the primary button, but not while the model is working; the keystroke is
        // marked handled only when the command actually runs.
        if (e.Key != Key.Enter || _welcome?.PrimaryCommand.CanExecute(null) != true) return;
        _welcome.PrimaryCommand.Execute(null);
        e.Handled = true;
    }

    // The browser is in front at this point, and the app would stay behind it.
    private void ComeToFront()
    {
        var window = Window.GetWindow(this);
        if (window is null) return;
        if (window.WindowState == WindowState.Minimized)
            System.Windows.SystemCommands.RestoreWindow(window);
        // Briefly setting Topmost lifts the window above the browser; turning it off again lets
        // other windows cover it as usual.
        window.Topmost = true;
        window.Activate();
        window.Topmost = false;
    }
}
