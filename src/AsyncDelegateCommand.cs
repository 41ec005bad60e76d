/*
 * Wraps an asynchronous delegate as a WPF command that is always enabled: Execute, the path that
 * bindings call, awaits ExecuteAsync, and callers that need to know when the work finishes can
 * await ExecuteAsync directly.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Box.V2.Samples.WPF.ViewModels
{
    public class AsyncDelegateCommand : ICommand
    {
        private readonly Func<object, Task> _execute;

        public AsyncDelegateCommand(Func<object, Task> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        public Task ExecuteAsync(object parameter)
        {
            return _execute(parameter);
        }
    }
}
