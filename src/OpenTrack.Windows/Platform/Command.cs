using System.Windows.Input;

namespace OpenTrack.Windows.Platform;

/// <summary>An <see cref="ICommand"/> made from a delegate, optionally with a can-execute test.</summary>
public sealed class Command : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>
    /// This overload ignores the command parameter.
    /// </summary>
    public Command(Action execute, Func<bool>? canExecute = null) : this(_ => execute(), canExecute) { }

    public Command(Action<object?> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    // WPF asks again whenever input or focus changes; the only WPF this class touches, and only once bound.
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Without a test, the command can always execute.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
