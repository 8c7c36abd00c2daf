/*
 * Wraps an asynchronous delegate as an ICommand that will not start again while an earlier run is
 * still awaiting. The busy state is reported through CanExecute and the CanExecuteChanged event.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ralneren.Csta.UniConnect.Desktop.ViewModels
{
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private bool _isRunning;

        public AsyncRelayCommand(Func<Task> execute)
        {
            _execute = execute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => !_isRunning;

        public async void Execute(object? parameter)
        {
            if (_isRunning)
                return;

            _isRunning = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                await _execute();
            }
            finally
            {
                // The flag is cleared in finally, so a delegate that throws still re-enables the
                // command, and the exception still leaves Execute.
                _isRunning = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
