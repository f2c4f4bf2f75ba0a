/*
 * An ICommand that wraps an action and an optional predicate; both ignore the command parameter.
 * Without a predicate the command can always execute. CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace FluentGrid.Helpers {
    public class DelegateCommand : ICommand {
        private readonly Func<bool> _canExecute;
        private readonly Action _execute;
        public DelegateCommand(Action execute):this(execute,null) {}

        public DelegateCommand(Action execute, Func<bool> canExecute) {
            _execute = execute;
            _canExecute = canExecute;
        }

        public void Execute(object parameter) {
            // This runs the action without consulting CanExecute.
            _execute();
        }

        public bool CanExecute(object parameter) {
            return _canExecute == null || _canExecute();
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged() {
            if (CanExecuteChanged != null)
                CanExecuteChanged.Invoke(this, EventArgs.Empty);
        }
    }
}
