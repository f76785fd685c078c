/*
 * Wraps an async delegate as an ICommand that refuses to start again while a run is in flight.
 * Execute sets a busy flag and raises CanExecuteChanged before and after awaiting, so bound
 * controls can disable during the run. The generic form also requires the parameter to be a T.
 */
using System.Windows.Input;

namespace EmailJanitor.Desktop.ViewModels;

public sealed class AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private readonly Func<Task> _execute = execute;
    private readonly Func<bool>? _canExecute = canExecute;
    /// <summary>
    /// Set only during Execute. While it is true, CanExecute returns false, which blocks
    /// overlapping runs.
    /// </summary>
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (_isExecuting)
        {
            return false;
        }

        return _canExecute?.Invoke() ?? true;
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isExecuting = true;
        NotifyCanExecuteChanged();

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the finally raises
            // CanExecuteChanged there. An exception still escapes the async void method after the
            // flag resets.
            await _execute().ConfigureAwait(true);
        }
        finally
        {
            _isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed class AsyncCommand<T>(Func<T, Task> execute, Predicate<T?>? canExecute = null) : ICommand
    where T : class
{
    private readonly Func<T, Task> _execute = execute;
    private readonly Predicate<T?>? _canExecute = canExecute;
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (_isExecuting)
        {
            return false;
        }

        // A null or wrongly typed parameter yields false, even when no predicate was given.
        return parameter is T value && (_canExecute?.Invoke(value) ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (parameter is not T value || !CanExecute(value))
        {
            return;
        }

        _isExecuting = true;
        NotifyCanExecuteChanged();

        try
        {
            await _execute(value).ConfigureAwait(true);
        }
        finally
        {
            _isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
