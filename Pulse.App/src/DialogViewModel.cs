/*
 * Holds a dialog's texts, button labels, flags and optional countdown. Both buttons route through
 * Close, which records Result once and raises Closed. OverlayDialogs waits on that event to end
 * its wait. Setting SecondsLeft also announces the two values derived from it, CountdownText and
 * CountdownPercent.
 */
using System.Windows;
using System.Windows.Threading;

namespace Pulse.App;

/// <summary>
/// What a dialog on Pulse's own plate says: a title, the words, and what stands on its buttons. The second button
/// is optional; a countdown, where there is one, is shown as seconds left and as a share of the whole.
/// </summary>
public class DialogViewModel : ObservableObject
{
    public DialogViewModel(string title, string message, string primaryLabel, string? secondaryLabel)
    {
        Title          = title;
        Message        = message;
        PrimaryLabel   = primaryLabel;
        SecondaryLabel = secondaryLabel;
        // The primary button answers true and the secondary false.
        PrimaryCommand   = new RelayCommand(() => Close(true));
        SecondaryCommand = new RelayCommand(() => Close(false));
    }

    public string Title { get; }
    public string Message { get; }
    public string PrimaryLabel { get; }

    /// <summary>Null where there is nothing to cancel: a message above a Close alone.</summary>
    public string? SecondaryLabel { get; }

    public bool HasSecondary => SecondaryLabel is not null;

    /// <summary>The confirm does something destructive.</summary>
    public bool IsDestructive { get; init; }

    /// <summary>The dialog reports an error.</summary>
    public bool IsError { get; init; }

    /// <summary>The length of the countdown in seconds; zero for none.</summary>
    public int CountdownSeconds { get; init; }

    public bool HasCountdown => CountdownSeconds > 0;

    private int? _secondsLeft;

    /// <summary>Seconds remaining while a countdown runs.</summary>
    public int? SecondsLeft
    {
        get => _secondsLeft;
        set
        {
            // When Set reports no change, the derived countdown values are not announced again.
            if (!Set(ref _secondsLeft, value)) return;
            OnPropertyChanged(nameof(CountdownText));
            OnPropertyChanged(nameof(CountdownPercent));
        }
    }

    /// <summary>The seconds remaining as text, empty when there are none.</summary>
    public string CountdownText => _secondsLeft is { } s ? s.ToString() : string.Empty;

    /// <summary>The remaining share of the countdown, in percent.</summary>
    public double CountdownPercent => CountdownSeconds > 0 && _secondsLeft is { } s
        ? 100.0 * s / CountdownSeconds
        : 0;

    public RelayCommand PrimaryCommand { get; }
    public RelayCommand SecondaryCommand { get; }

    public bool? Result { get; private set; }

    /// <summary>Raised once, when the dialog has been answered.</summary>
    public event Action? Closed;

    public void Close(bool result)
    {
        // The first answer wins, so a late button press or timer close is ignored and Closed fires
        // at most once.
        if (Result.HasValue) return;
        Result = result;
        Closed?.Invoke();
    }
}
