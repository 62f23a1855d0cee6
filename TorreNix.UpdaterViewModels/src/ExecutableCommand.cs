/*
 * ICommand built from an action and a predicate, as the view models and views bind it. CanExecute
 * is asked again whenever WPF requeries its commands (CommandManager.InvalidateRequerySuggested).
 */
using System;
using System.Windows.Input;

namespace TorreNix.UpdaterViewModels
{
    public class ExecutableCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public ExecutableCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);
    }
}
