using System.Windows.Input;

namespace Pulse.App;

/// <summary>
/// A command that runs a delegate. Whether it can run is asked again whenever WPF requeries, which
/// the pages ask for through CommandManager.InvalidateRequerySuggested.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _enabled;

    public RelayCommand(Action execute, Func<bool>? enabled = null)
        : this(_ => execute(), enabled is null ? null : _ => enabled())
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? enabled = null)
    {
        _execute = execute;
        _enabled = enabled;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _enabled?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
