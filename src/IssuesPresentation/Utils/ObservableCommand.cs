/*
 * Wraps two delegates as an ICommand and routes both Execute and CanExecute through one static
 * observer shared by every command. A null parameter falls back to Parameter in both methods. The
 * observer can veto a run, is told when it ends, and can override CanExecute.
 */
using System;
using System.Windows.Input;

namespace IssuesPresentation.Utils
{
    public class ObservableCommand : ICommand
    {
        readonly Predicate<Object> _canExecute;
        readonly Action<Object> _execute;

        public Object Parameter;

        private CommandIds _cmdId;



        /// <summary>
        /// Static, so a single observer applies to all commands in the process; while it is null
        /// the delegates run unobserved.
        /// </summary>
        public static ICommandObserver Observer;

        public ObservableCommand(Predicate<Object> canExecute, Action<Object> execute, object parameter= null, CommandIds cmdid= CommandIds.Undefined)
        {
            _canExecute = canExecute;
            _execute = execute;
            _cmdId = cmdid;
            Parameter = parameter;
        }

        public virtual void Execute(Object parameter)
        {
            if (parameter == null)
            {
                parameter = Parameter;
            }
            // When WillStart returns false, neither the body nor Ended runs.
            if (Observer != null && !Observer.WillStart(this, parameter))
            {
                return;
            }
            _execute(parameter);
            if (Observer != null)
            {
                // Ended is skipped if _execute throws.
                Observer.Ended(this, parameter);
            }
        }

        public virtual bool CanExecute(Object parameter)
        {
            if (parameter == null)
            {
                parameter = Parameter;
            }
            if (Observer != null)
            {
                bool? result = Observer.CanExecute(this, parameter);
                // A non-null answer from the observer wins; null leaves the decision to
                // _canExecute.
                if (result != null)
                {
                    return result.Value;
                }
            }
            return _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Nothing raises this automatically, so bound controls requery only when this is called.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, new EventArgs());
            }
        }


        public CommandIds CmdId
        {
            get { return _cmdId; }
        }
    }
}
