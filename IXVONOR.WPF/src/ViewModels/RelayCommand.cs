/*
 * Two ICommand implementations that wrap caller-supplied delegates, one without a parameter and
 * one typed by T. CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF
 * decides when to re-ask CanExecute instead of the command raising its own event.
 */
using System;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            // A null execute delegate fails at construction rather than later, when the command is
            // invoked.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate supplied, the command always reports itself executable.
            return _canExecute == null || _canExecute();
        }

        public void RaiseCanExecuteChanged()
        {
            // Invalidation is global: every command hooked to RequerySuggested is re-queried, not
            // only this one.
            CommandManager.InvalidateRequerySuggested();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            // The object parameter is cast straight to T. A parameter of another type throws here,
            // and so does a null when T is a value type.
            return _canExecute == null || _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
