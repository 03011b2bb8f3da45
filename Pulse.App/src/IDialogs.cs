namespace Pulse.App;

/// <summary>
/// The message boxes a view model may raise, as a contract so the view models
/// stay free of WPF and test runs can answer without showing one.
/// </summary>
public interface IDialogs
{
    /// <summary>Asks a yes/no question; true when it is answered yes.</summary>
    bool Confirm(string title, string message, string confirmLabel = null, bool destructive = false);

    /// <summary>Reports something that happened and is over.</summary>
    void Info(string title, string message);

    /// <summary>Something worth knowing, but not a failure.</summary>
    void Tell(string title, string message);

    /// <summary>Reports a failure, so it is clear what went wrong.</summary>
    void Error(string title, string message);

    /// <summary>Asks whether an action may stand, within the given seconds.</summary>
    bool KeepChange(string title, string message, int seconds);
}
