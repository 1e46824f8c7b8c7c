/*
 * Wraps a delegate as an ICommand that can always run; CanExecuteChanged drops subscribers because
 * that answer never changes.
 */
using System;
using System.Windows.Input;

namespace NeonMultistream.Avalonia.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;

    public RelayCommand(Action<object?> execute) => this.execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute(parameter);
}
