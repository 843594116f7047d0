/*
 * Two ICommand adapters for bindings. RelayCommand runs a delegate, always reports it can run and
 * never raises CanExecuteChanged. AsyncRelayCommand awaits a Task-returning delegate and marks
 * itself running for the duration. It raises CanExecuteChanged on entry and exit, so bound
 * controls disable and re-enable around each run.
 */
using System.Windows.Input;

namespace CosmicBrowser.Helpers;

/// <summary>Commande synchrone, avec ou sans paramètre.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) : this(_ => execute()) { }

    public RelayCommand(Action<object?> execute) => _execute = execute;

    /// <summary>
    /// Subscriptions are discarded: with CanExecute fixed at true there is nothing to notify.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}

/// <summary>Commande asynchrone : refuse une nouvelle exécution tant que la précédente n'est pas terminée.</summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<Task> execute) : this(_ => execute()) { }

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// Execute only starts the work; ExecuteAsync is the awaitable form for code that needs to know
    /// when it ends.
    /// </summary>
    public async void Execute(object? parameter) => await ExecuteAsync(parameter);

    public async Task ExecuteAsync(object? parameter)
    {
        // A call made while a run is in progress returns at once, so a double click runs the
        // delegate once. The finally clears the flag even when the delegate throws.
        if (!CanExecute(parameter)) return;
        _isRunning = true;
        RaiseCanExecuteChanged();
        try { await _execute(parameter); }
        finally
        {
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
