namespace IssuesPresentation.Utils
{
    /// <summary>
    /// Observes the observable commands on behalf of the host application
    /// </summary>
    public interface ICommandObserver
    {
        /// <summary>
        /// Called before the command runs; false stops it
        /// </summary>
        bool WillStart(ObservableCommand command, object parameter);

        /// <summary>
        /// Called after the command has run
        /// </summary>
        void Ended(ObservableCommand command, object parameter);

        /// <summary>
        /// Overrides the command's own answer when it returns a value
        /// </summary>
        bool? CanExecute(ObservableCommand command, object parameter);

        /// <summary>
        /// Initialises the parameter (e.g. a new issue) before it is edited; false stops the command
        /// </summary>
        bool InitialiseParameter(ObservableCommand command, object parameter);
    }
}
