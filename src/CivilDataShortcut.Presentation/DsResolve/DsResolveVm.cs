/*
 * View model for the data shortcut resolve dialog. The constructor gives each row the owner
 * window, the shared browse callbacks and the PathChanged handler, then validates it. When a row's
 * path changes, OnPathChanged offers the other rows that share its InitialFilePath and copies the
 * path to those left selected. SetCreateAll, run by the CreateAll command, takes a target from the
 * first row and switches later rows to create-new in that same folder. It reuses one browsed
 * source location to find missing source files. _defaultSourceFolder carries the last browsed
 * folder from one browse dialog to the next.
 */
using System;
using System.Linq;
using System.Windows;
using CivilDataShortcut.Domain.DataShortcut.FileOps;
using CivilDataShortcut.Presentation.Properties;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CivilDataShortcut.Presentation.DsResolve {
    /// <summary>
    /// Holds all the rows. IsCancelImport separates an explicit Cancel from other ways of closing.
    /// </summary>
    public class DsResolveVm : PropertyObservable {

        #region Fields

        /// <summary>
        /// Its Folder is where source browsing starts until the user has chosen a file.
        /// </summary>
        private DataShortcutProject _dsp;
        /// <summary>
        /// Folder of the last source file accepted in BrowseToSource. It is null until then, so the
        /// first browse opens in _dsp.Folder.
        /// </summary>
        private string _defaultSourceFolder;

        #endregion

        #region Properties

        public Window Wnd { get; set; }
        public string WndTitle { get; set; }
        public bool IsCancelImport { get; set; }

        public List<DsResolveItemVm> Items { get; private set; }

        // command objects for button and context menu
        public ObservableCommand CreateAll { get; set; }

        #endregion

        public DsResolveVm(DataShortcutProject dsp, List<DsResolveItemVm> items, DsResolve dlg, Func<Window, DsResolveItemVm, bool> rebrowseToNew,
            Func<Window, DsResolveItemVm, bool> rebrowseToExisting) {

            CreateAll = new ObservableCommand(prm => true, ActCreateAll);

            Wnd = dlg;
            WndTitle = LocalizedStrings.DsResolve_ResolveDataShortcuts;

            _dsp = dsp;
            Items = items;

            foreach (var item in Items) {
                item.Wnd = Wnd;
                // Every row reports path changes here, so a change to any row can spread to the
                // rows that share its InitialFilePath.
                item.PathChanged += OnPathChanged;
                item.RebrowseToNew = rebrowseToNew;
                item.RebrowseToExisting = rebrowseToExisting;
                item.RebrowseToSource = BrowseToSource;

                item.ValidateAll(true);
            }
        }

        #region Private methods

        private void ActCreateAll(object prm)
        {
            // execute set create all
            SetCreateAll();

        }

        /// <summary>
        /// Lets the user pick a source file for a row and returns true only when a file is
        /// accepted. A chosen name that differs from OrigFileName, compared case-insensitively,
        /// needs a Yes to continue. The file name part of PathToNew is then replaced: target\a.dwg
        /// with b.dwg chosen becomes target\b.dwg.
        /// </summary>
        private bool BrowseToSource(Window wnd, DsResolveItemVm iVm) {
            var dlg = new OpenFileDialog();
            dlg.Title = LocalizedStrings.DsResolve_BrowseToSourceFile;
            dlg.InitialDirectory = _defaultSourceFolder ?? _dsp.Folder;
            dlg.FileName = iVm.OrigFileName;

            if (DialogResult.OK == dlg.ShowDialog(WndExtensions.Get32Wnd(Wnd))) {
                string fileInitialPath = dlg.FileName;
                string fileName = Path.GetFileName(fileInitialPath);

                if (fileName.ToLower() != iVm.OrigFileName.ToLower()) {

                    if (MessageBoxResult.Yes != System.Windows.MessageBox.Show(LocalizedStrings.DsResolve_DifferentSourceNameWarn + 
                        Environment.NewLine + Environment.NewLine + LocalizedStrings.DsResolve_DifferentSourceNameWarnAsk,
                        LocalizedStrings.DsResolve_ResolveDataShortcut, MessageBoxButton.YesNo, MessageBoxImage.Warning)) {

                        return false;
                    }

                    if (!string.IsNullOrEmpty(iVm.PathToNew)) {
                        int index = iVm.PathToNew.LastIndexOf("\\");

                        // A PathToNew without a backslash is left unchanged.
                        if (index >= 0) {
                            iVm.PathToNew = iVm.PathToNew.Substring(0, index + 1) + Path.GetFileName(fileInitialPath);
                        }
                    }
                }

                iVm.OrigFilePath = fileInitialPath;
                // The next browse in this dialog opens in this folder.
                _defaultSourceFolder = Path.GetDirectoryName(fileInitialPath);

                return true;
            }

            return false;
        }

        private void OnPathChanged(DsResolveItemVm item) {

            // The changed row itself is excluded. When no other row shares its path, no dialog is
            // shown.
            var appliedItems = Items.Where(i => i.InitialFilePath == item.InitialFilePath && i != item).ToList();

            if (appliedItems.Any()) {

                var dlg = new DsResolveApplyTo();
                var vm = new DsResolveApplyToVm(appliedItems);
                dlg.VM = vm;

                if (Wnd != null) {
                    dlg.Owner = Wnd;
                }

                dlg.ShowDialog();

                // Selections are read once the dialog closes, whichever way it was closed.
                foreach (var appliedItem in appliedItems.Where(i => i.IsItemSelected)) {
                    appliedItem.UpdatePathFrom(item);
                }
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The first row sets the shared settings. If its RebrowseToNew returns false, the run
        /// stops before any row changes. Otherwise its OdmaId, LocalPath, PwFolderPath and target
        /// folder are copied to every later row. A false result from any later browse also returns,
        /// leaving the rows already handled changed.
        /// </summary>
        public void SetCreateAll() {

            bool createMode = true;
            string sourcePath = null;
            string odmaId = null;
            string localPath = null;
            string pwFolderPath = null;
            string savedTargetFolder = null;

            // Maps a row's original source path to the file the user browsed to, so later rows
            // with the same missing path reuse that choice without asking again.
            var pendingBrowse = new Dictionary<string, string>();

            foreach (var item in Items) {

                if (createMode) {

                    if (!item.RebrowseToNew(Wnd, item) ) {
                        return;
                    }

                    odmaId = item.OdmaId;
                    localPath = item.LocalPath;
                    pwFolderPath = item.PwFolderPath;
                    // This is PathToNew with the trailing OrigFileName removed. Example:
                    // target\a.dwg with a.dwg gives target\.
                    savedTargetFolder = item.PathToNew.Substring(0, item.PathToNew.Length - item.OrigFileName.Length);

                    createMode = false;

                    // A source is asked for only when the first row fails validation and its
                    // source file is also missing.
                    if (!item.Validate(true) && !File.Exists(item.OrigFilePath)) {

                        // Captured before BrowseToSource, because that call overwrites
                        // OrigFilePath with the chosen file.
                        string targetKey = item.OrigFilePath;

                        if (!BrowseToSource(Wnd, item)) {
                            return;
                        }
                        sourcePath = item.OrigFilePath;
                        pendingBrowse[targetKey] = sourcePath;
                    }

                } else {
                    item.IsCreateNew = true;
                    item.OdmaId = odmaId;
                    item.LocalPath = localPath;
                    item.PwFolderPath = pwFolderPath;

                    if (!File.Exists(item.OrigFilePath)) {

                        string fileName = item.OrigFileName;
                        item.PathToNew = savedTargetFolder + fileName;

                        // This is the first missing source, so the user is asked once. The chosen
                        // folder becomes the search base for the rows that follow.
                        if (string.IsNullOrEmpty(sourcePath)) {
                            string targetKey = item.OrigFilePath;

                            if (!BrowseToSource(Wnd, item)) {
                                return;
                            }
                            sourcePath = item.OrigFilePath;
                            pendingBrowse[targetKey] = sourcePath;
                            item.PathToNew = savedTargetFolder + item.OrigFileName;
                            item.ValidateAll(true);
                            // Skips the shared ValidateAll at the end, since it has just run.
                            continue;

                        } else {

                            // A row with the same original path as a browsed row takes that
                            // browsed file.
                            if (pendingBrowse.ContainsKey(item.OrigFilePath)) {
                                item.OrigFilePath = pendingBrowse[item.OrigFilePath];
                                item.PathToNew = savedTargetFolder + item.OrigFileName;

                            } else {
                                // Otherwise the code looks for a file with the same name next to
                                // the browsed source. If none exists, the row keeps its missing
                                // path.
                                string candidate = Path.Combine(Path.GetDirectoryName(sourcePath), fileName);

                                if (File.Exists(candidate)) {
                                    item.OrigFilePath = candidate;
                                    item.PathToNew = savedTargetFolder + item.OrigFileName;
                                }
                            }
                        }

                    } else {
                        // The source exists, so only the target moves to the shared folder.
                        item.PathToNew = savedTargetFolder + item.OrigFileName;
                    }
                }

                item.ValidateAll(true);
            }
        }

        #endregion

    }
}
