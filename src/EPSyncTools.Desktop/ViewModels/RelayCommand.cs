/*
 * ICommand that turns sync and async delegates into one async form and blocks re-entry: CanExecute
 * returns false while an execution is awaited, and CanExecuteChanged is raised at its start and
 * end.
 */
using System.Windows.Input;

namespace EPSyncTools.Desktop.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Func<object?, Task> executeAsync;
    private readonly Predicate<object?>? canExecute;
    private bool isExecuting;

    public RelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
        : this(_ => executeAsync(), canExecute is null ? null : _ => canExecute())
    {
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ =>
        {
            execute();
            return Task.CompletedTask;
        }, canExecute is null ? null : _ => canExecute())
    {
    }

    private RelayCommand(Func<object?, Task> executeAsync, Predicate<object?>? canExecute)
    {
        this.executeAsync = executeAsync;
        this.canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !isExecuting && (canExecute?.Invoke(parameter) ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            // The guard lasts only until the returned task completes, so an async void method
            // passed as an Action ends the guard at its first await.
            isExecuting = true;
            RaiseCanExecuteChanged();
            await executeAsync(parameter).ConfigureAwait(true);
        }
        finally
        {
            isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
