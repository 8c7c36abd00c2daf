/*
 * Provides two synchronous ICommand implementations over delegates. One is parameterless, with an
 * optional availability check and a way to re-query it; the other is generic and passes the
 * command parameter to its delegate.
 */
using System;
using System.Windows.Input;

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels
{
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
        /// Without a canExecute delegate the command is always available.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();

        /// <summary>
        /// Callers must invoke this when whatever canExecute reads changes, because the command
        /// cannot observe those changes itself.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels
{
    /// <summary>
    /// ICommand wrapper over a delegate that takes the command parameter; a parameter of another
    /// type arrives as default.
    /// </summary>
    public sealed class RelayCommand<T> : ICommand
    {
        private readonly Action<T?> _execute;

        public RelayCommand(Action<T?> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// CanExecute is constant true, so subscriptions are discarded rather than stored.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute(parameter is T value ? value : default);
    }
}
