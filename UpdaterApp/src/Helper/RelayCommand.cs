/*
 * Wraps delegates as a WPF ICommand. Execute passes the command parameter straight to the action,
 * and CanExecute asks the predicate, treating a missing predicate as always allowed.
 */
using System;
using System.Windows.Input;

namespace UpdaterApp.Helper
{
    /// <summary>
    /// A command that calls the given action, when the optional predicate allows it.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        /// <summary>
        /// Chains to the full constructor with no predicate, so such a command can always run.
        /// </summary>
        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
