using IssuesPresentation;
using IssuesPresentation.Utils;
using IssuesProvider.IrsModel;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace IssuesResolution
{
    /// <summary>
    /// Joins the issues panel's commands to the drawing: locating an issue zooms to its entities,
    /// a new issue takes the drawing selection as its indicator.
    /// </summary>
    internal class DrawingCommandObserver : ICommandObserver
    {
        public bool WillStart(ObservableCommand command, object parameter)
        {
            if (command.CmdId == CommandIds.LocateInApplication)
            {
                var issue = IssueOf(command, parameter);
                var indicator = issue?.GetIndicator();
                if (indicator is ACADIssueIndicator)
                    issue.ZoomEntitiesByACADIndicator();
                else if (indicator is ModelIssueIndicator)
                    issue.ZoomEntitiesByModelIndicator();
            }
            return true;
        }

        /// <summary>The issue a command acts on: its parameter's, else the command's own</summary>
        private static Issue IssueOf(ObservableCommand command, object parameter)
        {
            return ((parameter ?? command.Parameter) as IssueViewModel)?.Issue;
        }

        public void Ended(ObservableCommand command, object parameter)
        {
        }

        /// <summary>
        /// Locating answers whether the issue has a drawing or model indicator with element ids;
        /// every other command is left to its own rule.
        /// </summary>
        public bool? CanExecute(ObservableCommand command, object parameter)
        {
            if (command.CmdId != CommandIds.LocateInApplication)
                return null;
            var indicator = IssueOf(command, parameter)?.GetIndicator();
            return (indicator is ACADIssueIndicator || indicator is ModelIssueIndicator) && indicator.ElementId.Count > 0;
        }

        public bool InitialiseParameter(ObservableCommand command, object parameter)
        {
            var document = CoreApplication.DocumentManager.MdiActiveDocument;
            if (command.CmdId == CommandIds.CreateIssue && parameter is Issue issue && document != null)
            {
                var cube = issue.Cube;
                issue.SetIndicator(document.GetSelectionAsIndicator(ref cube));
            }
            return true;
        }
    }
}
