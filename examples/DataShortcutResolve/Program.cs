/*
 * Runs the data-shortcut resolve dialog on its own, outside any host. It builds a project folder
 * and three sample shortcuts, wraps each in a DsResolveItemVm and shows DsResolve. Two callbacks
 * let the user create a new drawing or pick an existing one. When the dialog returns true, the
 * same item objects are read back and each one's choice and resolved path is printed. Exit code is
 * 0 on OK and 1 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CivilDataShortcut.Domain.DataShortcut.FileOps;
using CivilDataShortcut.Presentation.DsResolve;
using Microsoft.Win32;
using ODMAManagedArx;

namespace DataShortcutResolve
{
    /// <summary>
    /// Plays the data-shortcut import: a few shortcuts whose source drawings are to be resolved,
    /// the resolve dialog, and the resolved paths printed. Usage: DataShortcutResolve [project folder]
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // With no argument the current directory is used, made absolute; for example, running
            // from C:\work gives Folder C:\work and source C:\work\Source.
            var project = new DataShortcutProject { Folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".") };
            var source = Path.Combine(project.Folder, "Source");
            // The first two shortcuts share ground.dwg, so one source drawing is resolved for
            // several rows.
            var shortcuts = new[]
            {
                new DataShortcut { Name = "Existing Ground", Type = DataShortcutType.Surface, Filename = Path.Combine(source, "ground.dwg") },
                new DataShortcut { Name = "Main Road", Type = DataShortcutType.Alignment, Filename = Path.Combine(source, "ground.dwg") },
                new DataShortcut { Name = "Main Road Profile", Type = DataShortcutType.Profile, Filename = Path.Combine(source, "road.dwg") },
            };

            // OnExplicitShutdown keeps closing the dialog from ending the application; it runs
            // until Shutdown is called.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            var items = shortcuts.Select(ds => new DsResolveItemVm(ds)).ToList();
            var dialog = new DsResolve();
            // The lambda captures project so BrowseToNew can start in the project folder;
            // BrowseToExisting already fits the two-argument callback.
            dialog.VM = new DsResolveVm(project, items, dialog, (owner, item) => BrowseToNew(owner, item, project), BrowseToExisting);

            var result = dialog.ShowDialog();
            // ShowDialog returns bool?, so both false and null count as not confirmed.
            if (result != true)
            {
                Console.WriteLine(dialog.VM.IsCancelImport ? "Import cancelled" : "Dialog closed");
                return 1;
            }
            // These are the same instances handed to the view model, so the user's edits are
            // visible here.
            foreach (var item in items)
                Console.WriteLine($"{item.Name} ({item.Type}): {(item.IsCreateNew ? "new" : "existing")} {item.ResolvedPath}");
            app.Shutdown();
            return 0;
        }

        /// <summary>
        /// Returns false without touching the item when the save dialog is cancelled.
        /// </summary>
        private static bool BrowseToNew(Window owner, DsResolveItemVm item, DataShortcutProject project)
        {
            // Proposes the shortcut's original file name inside the project folder and allows only
            // .dwg.
            var dlg = new SaveFileDialog { Title = "Create the new drawing", InitialDirectory = project.Folder, FileName = item.OrigFileName, Filter = "Drawings (*.dwg)|*.dwg" };
            if (dlg.ShowDialog(owner) != true)
                return false;
            SetOdmaId(item, dlg.FileName);
            item.LocalPath = dlg.FileName;
            item.PathToNew = dlg.FileName;
            return true;
        }

        private static bool BrowseToExisting(Window owner, DsResolveItemVm item)
        {
            // No InitialDirectory is given, so the dialog opens in its default folder.
            var dlg = new OpenFileDialog { Title = "Use an existing drawing", FileName = item.OrigFileName, Filter = "Drawings (*.dwg)|*.dwg" };
            if (dlg.ShowDialog(owner) != true)
                return false;
            SetOdmaId(item, dlg.FileName);
            item.LocalPath = dlg.FileName;
            item.PathToExisting = dlg.FileName;
            return true;
        }

        /// <summary>
        /// A drawing of the DMS repository gives the row its id, as the import does, so that the row is
        /// checked against the DMS. Set before the path, whose setter validates.
        /// </summary>
        private static void SetOdmaId(DsResolveItemVm item, string path)
        {
            var odmaId = new StringBuilder();
            // The builder receives the id; when the lookup returns false, OdmaId is set to null so
            // no id from an earlier drawing stays on the row.
            item.OdmaId = odmaClient.GetOdmaIdByLocalPath(path, odmaId) ? odmaId.ToString() : null;
        }
    }
}
