using System;
using System.Threading.Tasks;
using System.Windows.Input;
using AIStudio.ToolWindows;

namespace AIStudio.ViewModels
{
    /// <summary>
    /// Command over an async action; callers that need the outcome await ExecuteAsync instead of
    /// calling Execute.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Func<Task> _execute;

        public RelayCommand(Func<Task> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// The command can always run, so it never raises this event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => ExecuteAsync().FireAndForget();

        public Task ExecuteAsync() => _execute();
    }
}
