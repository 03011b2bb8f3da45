/*
 * Carries a toast's title and message, a dismiss command that hands the toast to its owner's
 * callback, and an IsOpen flag that starts true.
 */
using System.Windows;
using System.Windows.Threading;

namespace Pulse.App;

/// <summary>
/// What a toast on Pulse's own plate says: a title and its reason.
/// </summary>
public sealed class ToastViewModel : ObservableObject
{
    public ToastViewModel(string title, string message, Action<ToastViewModel> dismiss)
    {
        Title = title;
        Message = message;
        DismissCommand = new RelayCommand(() => dismiss(this));
    }

    public string Title { get; }
    public string Message { get; }
    public RelayCommand DismissCommand { get; }

    /// <summary>
    /// An empty message reports false, so the view can leave that line out.
    /// </summary>
    public bool HasMessage => Message.Length > 0;

    private bool _isOpen = true;

    /// <summary>False once the toast is dismissed, while it leaves the plate.</summary>
    public bool IsOpen { get => _isOpen; set => Set(ref _isOpen, value); }
}
