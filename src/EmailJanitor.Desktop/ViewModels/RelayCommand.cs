/*
 * Two ICommand implementations that hand execution and the enabled check to the delegates they are
 * given. CanExecuteChanged fires only when NotifyCanExecuteChanged is called, so owners must call
 * it whenever the state behind canExecute changes.
 */
using System.Windows.Input;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// With no canExecute delegate the command is always enabled, and the parameter is ignored.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T> : ICommand where T : class
{
    private readonly Action<T> _execute;
    private readonly Predicate<T>? _canExecute;

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// A parameter that is null or not a T makes the command disabled, whatever the predicate says.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        parameter is T typed && (_canExecute?.Invoke(typed) ?? true);
    public void Execute(object? parameter)
    {
        // A wrong-typed parameter or a false predicate makes Execute do nothing, with no
        // exception.
        if (parameter is T typed && CanExecute(typed)) _execute(typed);
    }
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
