/*
 * Adapts two delegates to ICommand; with no predicate the command is always executable, and
 * CanExecuteChanged fires only when RaiseCanExecuteChanged is called, so owners must call it
 * whenever their predicate's inputs change.
 */
namespace Molds.Desktop.ViewModels;

public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly System.Action<object?> _execute;
    private readonly System.Predicate<object?>? _canExecute;

    public RelayCommand(System.Action<object?> execute, System.Predicate<object?>? canExecute = null)
    {
        _execute = execute ?? throw new System.ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event System.EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);
}
