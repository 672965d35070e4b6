/*
 * Two ICommand implementations that forward to delegates. RelayCommand runs a synchronous action.
 * AsyncRelayCommand awaits a task and, unless concurrency is allowed, disables itself while a run
 * is in flight by counting runs and raising CanExecuteChanged around each one.
 */
using System.Windows.Input;

namespace weldaRo.App.Mvvm;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate, the command is always executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Predicate<object?>? _canExecute;
    private readonly bool _allowConcurrent;
    /// <summary>
    /// Number of Execute calls currently awaiting, changed with Interlocked so overlapping runs in
    /// concurrent mode are still counted correctly.
    /// </summary>
    private int _running;

    // allowConcurrent disables the single-flight guard: CanExecute no longer
    // reports false while a run is in flight and CanExecuteChanged is not
    // raised around it. A caller that opts into concurrency must be safe to
    // interleave at await points.
    public AsyncRelayCommand(Func<object?, Task> execute, Predicate<object?>? canExecute = null, bool allowConcurrent = false)
    {
        _execute = execute;
        _canExecute = canExecute;
        _allowConcurrent = allowConcurrent;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => (_allowConcurrent || Volatile.Read(ref _running) == 0) && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// It is async void because ICommand.Execute returns void. An exception from the delegate
    /// escapes this method only after the finally has decremented the count and re-raised
    /// CanExecuteChanged.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        // The count is incremented before the notification, so a handler that re-queries
        // CanExecute already sees false.
        Interlocked.Increment(ref _running);
        if (!_allowConcurrent)
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        try
        {
            await _execute(parameter);
        }
        finally
        {
            Interlocked.Decrement(ref _running);
            if (!_allowConcurrent)
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
