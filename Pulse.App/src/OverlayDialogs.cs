/*
 * Implements IDialogs by showing dialog and toast view models on the app's own plate. Show sets
 * Current and IsOpen, then runs a nested dispatcher frame until the dialog raises Closed; this
 * blocks the caller while the UI keeps running. When an inner dialog is answered, the one shown
 * before it comes back. Toasts live in an observable collection capped at three. Each is closed by
 * a dispatcher timer after 5 s, then removed 260 ms later.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using Pulse.Core;

namespace Pulse.App;

/// <summary>
/// Dialogs and toasts drawn on Pulse's own plate instead of system message boxes.
/// </summary>
public sealed class OverlayDialogs : ObservableObject, IDialogs
{
    private DialogViewModel? _current;
    private bool _isOpen;

    /// <summary>The dialog on the plate.</summary>
    public DialogViewModel? Current { get => _current; private set => Set(ref _current, value); }

    public bool IsOpen { get => _isOpen; private set => Set(ref _isOpen, value); }

    public bool Confirm(string title, string message, string? confirmLabel = null, bool destructive = false) =>
        Show(new DialogViewModel(title, message, confirmLabel ?? L.T("Continue"), L.T("Cancel")) { IsDestructive = destructive });

    public void Tell(string title, string message) =>
        Show(new DialogViewModel(title, message, L.T("Close"), null));

    public void Error(string title, string message) =>
        Show(new DialogViewModel(title, message, L.T("Close"), null) { IsError = true });

    /// <summary>
    /// Asks to keep a change; the dialog counts down once a second and reverts on its own when the count runs out.
    /// </summary>
    public bool KeepChange(string title, string message, int seconds)
    {
        // True only when Keep is pressed before the count runs out; Revert or a timeout gives
        // false.
        var dialog = new DialogViewModel(title, message, L.T("Keep"), L.T("Revert"))
        {
            CountdownSeconds = seconds,
            SecondsLeft = seconds,
        };
        // On the UI's dispatcher, where Show waits, even when a worker asks.
        var timer = new DispatcherTimer(DispatcherPriority.Background, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) =>
        {
            // Ticks still arrive while Show waits, since the nested frame keeps the dispatcher
            // pumping. Example: with 10 seconds, the tenth tick brings SecondsLeft to 0 and closes
            // with false.
            dialog.SecondsLeft--;
            if (dialog.SecondsLeft <= 0) dialog.Close(false);
        };
        timer.Start();
        try
        {
            return Show(dialog);
        }
        finally
        {
            // Stopping in finally ends the ticks however Show returns.
            timer.Stop();
        }
    }

    /// <summary>A toast that dismisses itself after a while; at most three are shown.</summary>
    public void Info(string title, string message)
    {
        // Like Show, a worker's call is handed to the UI thread, where the bound list and the timers live.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => Info(title, message));
            return;
        }

        var toast = new ToastViewModel(title, message, Dismiss);
        // Extra toasts are removed from the oldest end without a leave animation; their later
        // Dismiss then finds nothing to remove.
        Toasts.Add(toast);
        while (Toasts.Count > 3) Toasts.RemoveAt(0);

        // After(), not Task.Delay: the wait runs on the UI's own dispatcher clock.
        After(ToastLife, () => Dismiss(toast));
    }

    /// <summary>
    /// Closes a toast, then drops it once it has left the plate.
    /// </summary>
    private void Dismiss(ToastViewModel toast)
    {
        // A button and the timer can both dismiss the same toast; only the first one acts.
        if (!toast.IsOpen) return;
        toast.IsOpen = false;
        After(ToastLeave, () => Toasts.Remove(toast));
    }

    public void Open(DialogViewModel dialog) => Show(dialog);

    // Answered on the UI thread, hopped to where a worker asked; the dispatcher keeps pumping while the dialog waits,
    // and a dialog shown over another one hands the plate back to it when answered.
    private bool Show(DialogViewModel dialog)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Called from another thread, Invoke runs Show on the UI thread and blocks the worker
        // until there is an answer; with no Application the result is false.
        if (dispatcher == null || !dispatcher.CheckAccess())
            return dispatcher?.Invoke(() => Show(dialog)) ?? false;

        // Only a dialog that is still open is remembered for restoring.
        var previous = IsOpen ? Current : null;
        Current = dialog;
        IsOpen = true;

        var frame = new DispatcherFrame();
        dialog.Closed += () => frame.Continue = false;
        // PushFrame returns once Close sets Continue to false. Example: with A open, B is shown
        // over it; answering B puts A back with IsOpen still true, and answering A then sets
        // IsOpen to false.
        Dispatcher.PushFrame(frame);

        if (previous != null)
            Current = previous;
        else
            IsOpen = false;
        // False when the frame ends without an answer.
        return dialog.Result ?? false;
    }

    /// <summary>Runs an action once after a delay, on the dispatcher.</summary>
    private static void After(TimeSpan delay, Action action)
    {
        var timer = new DispatcherTimer { Interval = delay };
        // The timer stops before the action runs, so the action runs only once.
        timer.Tick += (_, _) => { timer.Stop(); action(); };
        timer.Start();
    }

    public ObservableCollection<ToastViewModel> Toasts { get; } = [];

    private static readonly TimeSpan ToastLife   = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ToastLeave  = TimeSpan.FromMilliseconds(260);
}
