using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using IssuesPresentation;
using IssuesPresentation.Utils;
using IssuesProvider;
using IssuesProvider.IrsModel;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: ExtensionApplication(typeof(IssuesResolution.IssuesExtensionApplication))]
[assembly: CommandClass(typeof(IssuesResolution.IssuesExtensionApplication))]

namespace IssuesResolution
{
    /// <summary>
    /// Started by the host when it loads this assembly: joins the issue client and the issues panel
    /// to the host, and offers the command that opens the panel for a project.
    /// </summary>
    public class IssuesExtensionApplication : IExtensionApplication
    {
        private static PaletteSet _palette;
        private static IssuesListViewModel _issues;

        public void Initialize()
        {
            IrsClient.Initialise(null, new ClientServices());
            ObservableCommand.Observer = new DrawingCommandObserver();
        }

        public void Terminate()
        {
        }

        [CommandMethod("ISSUES")]
        public void ShowIssues()
        {
            var document = CoreApplication.DocumentManager.MdiActiveDocument;
            if (document == null)
                return;
            var answer = document.Editor.GetString("Project id: ");
            if (answer.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(answer.StringResult))
                return;

            // One palette and panel serve every project. The panel takes the view model first:
            // loading the project runs its spinner and grid.
            if (_palette == null)
            {
                _issues = new IssuesListViewModel { ImageProvider = new DrawingImageProvider() };
                var panel = new IssuesListCtrl { IssuesListViewModel = _issues };
                _palette = new PaletteSet("Issues");
                _palette.AddVisual("Issues", panel);
            }
            _issues.Project = new IrsProject(answer.StringResult.Trim());
            _palette.Visible = true;
        }
    }
}
