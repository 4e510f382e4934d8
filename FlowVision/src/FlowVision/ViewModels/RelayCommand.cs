/*
 * Implements ICommand over a delegate returning a Task; the synchronous and parameterless
 * constructors wrap their delegates into that form. CanExecute is true when no predicate is given.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace FlowVision.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;

        public event EventHandler CanExecuteChanged
        {
            // CanExecuteChanged is forwarded to WPF's CommandManager, so bound controls requery
            // CanExecute on its own suggestions and no explicit raise exists.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
            : this(x => { execute(x); return Task.CompletedTask; }, canExecute)
        {
        }

        public RelayCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public RelayCommand(Func<Task> execute, Func<object, bool> canExecute = null)
            : this(_ => execute(), canExecute)
        {
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// async void: WPF never sees the task, and an exception escaping the delegate is rethrown
        /// on the dispatcher; ControlOptimizationViewModel's Try catches inside the delegate.
        /// </summary>
        public async void Execute(object parameter)
        {
            await _execute(parameter);
        }
    }
}
