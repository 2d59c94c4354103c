using System;
using System.Windows.Input;

namespace CivilDataShortcut.Presentation.DsResolve
{
    /// <summary>
    /// Wraps two delegates as an ICommand. When CanExecute is called with null, the parameter given
    /// to the constructor is tested instead; Execute never gets that fallback.
    /// </summary>
    public class ObservableCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;  // commands can specify whether they can be performed
        private readonly Action<object> _execute;  // actual body of commands (put into XAML)
        public object Parameter;

        // used in WPF by default
        public ObservableCommand(Predicate<object> canExecute, Action<object> execute, object parameter = null)
        {
            _canExecute = canExecute;
            _execute = execute;
            Parameter = parameter;
        }

        // method invoked by XAML to execute the command
        public virtual void Execute(object parameter)
        {
            _execute(parameter);
        }

        // Specity whether or not the command can be executed.
        public virtual bool CanExecute(object parameter)
        {
            if (parameter == null)
            {
                parameter = Parameter;
            }

            return _canExecute(parameter);
        }

        /// <summary>
        /// Nothing here raises this on its own, so bound controls only requery after
        /// RaiseCanExecuteChanged is called.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        // Raises the execute events
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, new EventArgs());
        }
    }
}
