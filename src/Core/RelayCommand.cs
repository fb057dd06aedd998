using System;
using System.Windows.Input;

namespace FiniteSuite.Core;

/// <summary>
/// An ICommand over delegates. CanExecuteChanged is raised only by RaiseCanExecuteChanged, not by
/// WPF's CommandManager, so view models using it also run without WPF.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null) : this(_ => execute()) => _canExecute = canExecute;
    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute(parameter);
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
