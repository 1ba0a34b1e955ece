using System.Windows.Input;

namespace StreamBoost;

/// <summary>
/// A command for list rows: the row's item arrives as the CommandParameter and the action decides
/// what to do with it, so the command itself is always executable.
/// </summary>
public sealed class ParameterRelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public ParameterRelayCommand(Action<object?> execute)
    {
        _execute = execute;
    }

    // Never raised: CanExecute does not change. The explicit accessors avoid an unused-event warning.
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    public void Execute(object? parameter)
    {
        _execute(parameter);
    }
}
