using System;
using System.Windows.Input;

namespace CaldeDor.App.Views;

/// <summary>
/// A minimal parameterless <see cref="ICommand"/>. The command parameter is
/// ignored; <c>CanExecute</c> is <c>true</c> unless a predicate was supplied.
/// </summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Action _exec;
    private readonly Func<bool>? _canExec;

    public RelayCommand(Action exec, Func<bool>? canExec = null)
    {
        _exec = exec;
        _canExec = canExec;
    }

    /// <summary>
    /// The predicate runs on every requery, so it should stay cheap.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExec is null || _canExec();

    public void Execute(object? parameter) => _exec();

    // Forward to the static CommandManager so WPF re-queries CanExecute on its
    // global requery cadence.
    public event EventHandler? CanExecuteChanged
    {
        // CommandManager keeps only weak references to these handlers, so subscribers must hold
        // their own reference or the handler may be collected.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
