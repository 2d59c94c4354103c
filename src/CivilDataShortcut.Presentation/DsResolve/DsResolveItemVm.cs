/*
 * Holds the state of one data shortcut being resolved: the original source file, a choice between
 * creating a new target and pointing at an existing one, the target paths, and an id that is
 * checked through WDManager.Dms. Mode and path setters raise change notifications for the derived
 * ResolvedPath and, in some cases, run Validate. Validate writes per-area note strings, and
 * whether each note is empty drives the IsValid flags. Browse commands hand the item to
 * caller-supplied Rebrowse callbacks and raise PathChanged when one reports success. EditItem
 * edits a copy in a DsItemResolve dialog and copies it back through UpdateFrom only when that
 * dialog returns true.
 */
using System;
using System.IO;
using System.Windows;
using CivilDataShortcut.Presentation.DsResolve;
using CivilDataShortcut.Domain.DataShortcut.FileOps;
using PropertySupport = IssuesPresentation.Utils.PropertySupport;
using WDResources = CivilDataShortcut.Presentation.Properties.LocalizedStrings;
using WDManager = CivilDataShortcut.Helpers.WDManager;

namespace CivilDataShortcut.Presentation.DsResolve
{
    public class DsResolveItemVm : PropertyObservable
    {
        /// <summary>
        /// Caller-supplied callbacks that run a browse dialog with the owner window and this item.
        /// A true result means the item was updated, and a missing callback counts as no change.
        /// UpdateFrom copies them so that an edited copy can browse too.
        /// </summary>
        public Func<Window, DsResolveItemVm, bool> RebrowseToNew;
        public Func<Window, DsResolveItemVm, bool> RebrowseToExisting;
        public Func<System.Windows.Window, DsResolveItemVm, bool> RebrowseToSource;

        /// <summary>
        /// Raised when the item's path is updated.
        /// </summary>
        public event Action<DsResolveItemVm> PathChanged;
        #region internal objects

        /// <summary>
        /// Owner passed to the Rebrowse callbacks and to the edit dialog; when it is null, the edit
        /// dialog opens without an owner.
        /// </summary>
        public Window Wnd { get; set; }
        public string WndTitle { get; set; }
        public DataShortcut DataShortcut { get; private set; }

        // Name
        public string Name { get; set; }
        public string Type { get; set; }
        public string EditItemToolTip => string.Format(WDResources.DsResolve_EditItemToolTip_0, Name);


        public string LblName => WDResources.DsResolve_ShortcutName + ":";
        public string LblType => WDResources.DsResolve_ShortcutType + ":";
        public string LblOrigFile => WDResources.DsResolve_OriginalFile + ":";

        /// <summary>
        /// Set from the shortcut's filename at construction and afterwards changed only by
        /// UpdateFrom, while OrigFilePath starts from the same value but can be set on its own.
        /// </summary>
        public string InitialFilePath { get; private set; }

        /// <summary>
        /// Also derives OrigFileName and notifies both properties; for example,
        /// C:\data\Surface1.dwg gives Surface1.dwg, which Validate compares with the existing
        /// target's name.
        /// </summary>
        public string OrigFilePath
        {
            get => _origFilePath;
            set
            {
                _origFilePath = value;
                OrigFileName = Path.GetFileName(_origFilePath);
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => OrigFilePath));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => OrigFileName));
            }
        }

        public string OrigFileName { get; private set; }


        /// <summary>
        /// Shares one backing field with IsFromExisting. Setting false only stores the flag, and
        /// notifications plus a silent Validate run only for true. Callers therefore switch mode by
        /// setting whichever side becomes true, as UpdateFrom does.
        /// </summary>
        public bool IsCreateNew
        {
            get => _IsCreateNew;
            set
            {
                _IsCreateNew = value;
                if (!value) return;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsCreateNew));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsFromExisting));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ResolvedPath));
                Validate(true);
            
        }
        }

        /// <summary>
        /// Inverse view of _IsCreateNew. Setting it to true switches to existing mode, notifies
        /// both mode flags and ResolvedPath, and then re-runs a silent Validate so the notes match
        /// the new mode.
        /// </summary>
        public bool IsFromExisting
        {
            get => !_IsCreateNew;
            set
            {
                _IsCreateNew = !value;
                if (!value) return;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsCreateNew));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsFromExisting));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ResolvedPath));
                Validate(true);
                
            }
        }
        /// <summary>
        /// New items start in create-new mode.
        /// </summary>
        private bool _IsCreateNew = true;

        public string OdmaId
        {
            get => _odmaId;
            set => _odmaId = value;
        }

        /// <summary>
        /// True when no id is held (null or empty), which also makes Validate skip both Dms moniker
        /// checks.
        /// </summary>
        public bool IsResolveOnPw => string.IsNullOrEmpty(OdmaId);

        public string LocalPath
        {
            get => _localPath;
            set => _localPath = value;
        }


        public string PwFolderPath { 
            get => _pwFolderPath;
            set => _pwFolderPath = value;
                }

        /// <summary>
        /// Validate runs non-silently here, before the notifications, so assigning a path that
        /// fails a check can show an error box. UpdateFrom and UpdatePathFrom assign OdmaId before
        /// this, so the check sees the matching id.
        /// </summary>
        public string PathToExisting
        {
            get => _pathExisting;
            set
            {
                _pathExisting = value;
                Validate(false);
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PathToExisting));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ResolvedPath));
            }
        }

        /// <summary>
        /// Unlike PathToExisting, setting this does not validate; it only notifies itself and
        /// ResolvedPath.
        /// </summary>
        public string PathToNew
        {
            get => _pathNew;
            set
            {
                _pathNew = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PathToNew));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ResolvedPath));
            }
        }

        /// <summary>
        /// Gives PathToNew in create-new mode and PathToExisting otherwise. It has no setter, so
        /// both path setters and the mode setters raise its notification.
        /// </summary>
        public string ResolvedPath
        {
            get => IsCreateNew ? PathToNew : PathToExisting;
        }

        public bool IsItemSelected
        {
            get => _IsItemSelected;
            set
            {

                _IsItemSelected = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsItemSelected));
            }
        }


        #endregion

        #region validation

        // Cumulative. Require destination and src
        public bool IsValidAll => IsValidDestFile && IsValidDestFolder &&  IsValidSrc;
        /// <summary>
        /// Returns the first failing area in the order destination file, destination folder,
        /// source. For example, with no file note but a folder note it returns the folder note. The
        /// file-name warning is never part of it.
        /// </summary>
        public string ValidationNoteAll => !IsValidDestFile ? ValidationNoteDestFile : !IsValidDestFolder ? ValidationNoteDestFolder : ValidationNoteSrc;


        // if create new, source must be valid.
        public bool IsValidSrc => !IsCreateNew || string.IsNullOrEmpty(ValidationNoteSrc);
        /// <summary>
        /// In existing mode IsValidSrc ignores this note. The setter also notifies IsValidAll and
        /// ValidationNoteAll, because both read it.
        /// </summary>
        public string ValidationNoteSrc
        {
            get => _ValidationNoteSrc;
            set
            {
                _ValidationNoteSrc = value;
               
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsValidSrc));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ValidationNoteSrc));

                // update all this too
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsValidAll));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ValidationNoteAll));
            }
        }

        /// <summary>
        /// Only existing mode checks the file name. The note is a warning that does not count
        /// toward IsValidAll or Validate's result.
        /// </summary>
        public bool IsValidSrcFileName => !IsFromExisting || string.IsNullOrEmpty(ValidationNoteSrcFileName);
        public string ValidationNoteSrcFileName
        {
            get => _ValidationNoteSrcFileName;
            set
            {
                _ValidationNoteSrcFileName = value;

                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsValidSrcFileName));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ValidationNoteSrcFileName));
            }
        }


        /// <summary>
        /// Both destination notes count in either mode, though Validate sets the file note only in
        /// existing mode and the folder note only in create-new mode.
        /// </summary>
        public bool IsValidDestFile => string.IsNullOrEmpty(ValidationNoteDestFile);
        public string ValidationNoteDestFile
        {
            get => _ValidationNoteDestFile;
            set
            {
                _ValidationNoteDestFile = value;

                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsValidDestFile));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ValidationNoteDestFile));
                // update all this too
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsValidAll));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ValidationNoteAll));

            }
        }

        public bool IsValidDestFolder => string.IsNullOrEmpty(ValidationNoteDestFolder);
        public string ValidationNoteDestFolder
        {
            get => _ValidationNoteDestFolder;
            set
            {
                _ValidationNoteDestFolder = value;

                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsValidDestFolder));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ValidationNoteDestFolder));
                // update all this too
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsValidAll));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ValidationNoteAll));

            }
        }


        #endregion

        #region wpf

        // command objects for button and context menu
        public ObservableCommand ItemEdit { get; set; }
        public ObservableCommand BrowseToNew { get; set; }
        public ObservableCommand BrowseToExisting { get; set; }
        public ObservableCommand BrowseToSource { get; set; }
        #endregion

        #region backstores

        private string _origFilePath;
        private bool _IsItemSelected;

        private string _odmaId = string.Empty;
        private string _localPath = string.Empty;
        private string _pwFolderPath = string.Empty;

        private string _pathExisting = string.Empty;
        private string _pathNew = string.Empty;
        private string _ResolvedPath = string.Empty;

        private string _ValidationNoteSrc = string.Empty;
        private string _ValidationNoteSrcFileName = string.Empty;
        private string _ValidationNoteDestFile = string.Empty;
        private string _ValidationNoteDestFolder = string.Empty;

        #endregion

        #region constructor
        public DsResolveItemVm()
        {
            // Every command is always executable; the predicates ignore their parameter.
            ItemEdit = new ObservableCommand(prm => true, EditItem);
            BrowseToNew = new ObservableCommand(prm => true, ActBrowseToNew);
            BrowseToExisting = new ObservableCommand(prm => true, ActBrowseToExisting);
            BrowseToSource = new ObservableCommand(prm => true, ActBrowseToSource);

            WndTitle = WDResources.DsResolve_ResolveDataShortcut;
        }

        /// <summary>
        /// Type is kept as the text of the shortcut's type. OrigFilePath is assigned through its
        /// setter so that OrigFileName is derived as well.
        /// </summary>
        public DsResolveItemVm(DataShortcut ds) : this()
        {
            DataShortcut = ds;
            Name = ds.Name;
            Type = ds.Type.ToString();
            InitialFilePath = ds.Filename;

            OrigFilePath = InitialFilePath;   // update origsrc filename from ds.
        }

        #endregion


        #region methods

        /// <summary>
        /// Edits a copy so that cancelling leaves this item untouched. The copy has no PathChanged
        /// subscribers, so browsing inside the dialog raises nothing here; only the copy-back
        /// through UpdateFrom raises PathChanged, and only when a path differs.
        /// </summary>
        private void EditItem(object prm)
        {
            // External command notify

            var item = new DsResolveItemVm();
            // UpdateFrom also copies the Rebrowse callbacks, which the dialog's browse commands
            // need.
            item.UpdateFrom(this);  // carry backup of the orignal
            // A silent validate fills in the notes, so the dialog opens showing current problems
            // without message boxes.
            item.Validate(true);

            var wnd = new DsItemResolve();
            wnd.VM = item;
            // The dialog's VM setter only sets DataContext, so the copy is given the dialog as its
            // window here. Its browse callbacks then open over the dialog rather than over the
            // list.
            item.Wnd = wnd;
            if (Wnd != null)
                wnd.Owner = Wnd;

           // ShowDialog returns a nullable result; only true copies the edits back and re-runs a
           // silent ValidateAll.
           var bResult = wnd.ShowDialog();
            if (bResult.HasValue && bResult.Value)
                UpdateFrom(item, true);
        }


        private void ActBrowseToNew(object prm)
        {

            // External to run a dialog to export file/folder/url
            // true to continue update, false if user cancels
            var success = RebrowseToNew?.Invoke(Wnd, this) == true;

            // The comparison with true turns a missing callback or a false result into no change,
            // so PathChanged follows only a reported success.
            if (success && PathChanged != null)
                PathChanged(this);
        }

        private void ActBrowseToExisting(object prm)
        {
            // External to run a dialog to export file/folder/url
            var success = RebrowseToExisting?.Invoke(Wnd, this) == true;
            if (success && PathChanged != null)
                PathChanged(this);

        }

        private void ActBrowseToSource(object prm)
        {
            // External to run a dialog to export file/folder/url
            var success = RebrowseToSource?.Invoke(Wnd, this) == true;
            if (success)
            {
                // A successful source browse clears the source note directly instead of
                // validating; the next Validate recomputes it from OrigFilePath.
                ValidationNoteSrc = string.Empty;
                if (PathChanged != null)
                    PathChanged(this);
            }
        }

        #region validation


        /// <summary>
        /// Runs a silent Validate and, when silent is false, reports the combined note once.
        /// DsResolve's OK uses this result for each item.
        /// </summary>
        public bool ValidateAll(bool silent = true)
        {
            // Keep resize of validatepath to itemvm, itemvm is in charge of handling errors
            var success = Validate();

            // allow to proceed without source if source is a failure, but destination is good and no OdmaId is provided
            if (!success && !IsValidSrc && string.IsNullOrEmpty(OdmaId))
            {
                // Reached only when the source check failed and no id is held. With no id neither
                // Dms check runs, so the source is the failing area that gets excused. For
                // example, create-new mode with a missing OrigFilePath and an empty OdmaId clears
                // the note and passes.
                ValidationNoteSrc = string.Empty;
                return true;
            }

            if (!silent && !success)
            {
                // Shows ValidationNoteAll, so only the highest-priority note is reported.
                MessageBox.Show(ValidationNoteAll,
                    WDResources.DsResolve_ResolveDataShortcut,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }


            return success;
        }

        /// <summary>
        /// Checks run in order: the source file exists (create-new only), the target name matches
        /// the original (existing only, warning only), then the id's folder or file moniker
        /// depending on mode. With silent false, the first hard failure shows a box and returns at
        /// once, skipping later checks and leaving their notes as they were. With silent true, all
        /// checks run and set their notes.
        /// </summary>
        public bool Validate(bool silent = true)
        {
            var bValid = true;

      

            // 1. create new -> name resolved path obsolute
            if (IsCreateNew && !File.Exists(OrigFilePath))
            {
                ValidationNoteSrc = WDResources.DsResolveValidate_SourceNotExists_ + OrigFilePath;
                if (!silent)
                {
                    MessageBox.Show(ValidationNoteSrc,
                        WDResources.DsResolve_ResolveDataShortcut,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                bValid = false;
            }


            if (IsFromExisting)
            {
                // With no target path chosen, the name check is skipped and any earlier warning
                // stays.
                if (!string.IsNullOrEmpty(ResolvedPath))
                {

                  
                    // 4. from existing 
                    var resolvedName = ResolvedPath.Substring(ResolvedPath.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                    // The name after the last backslash or slash is used, and with no separator
                    // LastIndexOfAny gives -1, so the whole path is taken. For example,
                    // C:\work\Road.dwg against an original Road.DWG matches, because case is
                    // ignored.
                    if (!OrigFileName.Equals(resolvedName, StringComparison.OrdinalIgnoreCase))
                    {
                        ValidationNoteSrcFileName = WDResources.DsResolve_DifferentSourceNameWarn;
                    }
                    else
                    {
                        ValidationNoteSrcFileName = string.Empty;
                    }

                }

            }

           

            if (IsCreateNew)
            {
                // 3. create new -> pw folder moniker must exist, check moniker. if empty,
                if (!string.IsNullOrEmpty(OdmaId) && string.IsNullOrEmpty(WDManager.Dms.GetFolderMoniker(OdmaId)))
                {
                    // Runs only with a non-empty id, and a null or empty folder moniker from Dms
                    // counts as missing. The note ends with ResolvedPath, which in this mode is
                    // PathToNew.
                    ValidationNoteDestFolder = WDResources.DsResolveValidate_DestDirNotExists_ + Environment.NewLine + ResolvedPath;
                    if (!silent)
                    {
                        MessageBox.Show(ValidationNoteDestFolder,
                            WDResources.DsResolve_ResolveDataShortcut,
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    bValid = false;
                }
            }

            else

            {
                // 1P . pw file must exists, check moniker, cannot have both pw file and odma id null
                if (!string.IsNullOrEmpty(OdmaId) && string.IsNullOrEmpty(WDManager.Dms.GetFileMoniker(OdmaId)))
                {
                    // Same rule with the file moniker; here ResolvedPath is PathToExisting.
                    ValidationNoteDestFile = WDResources.DsResolveValidate_DestFileNotExists_ + Environment.NewLine + ResolvedPath;
                    if (!silent)
                    {
                        MessageBox.Show(ValidationNoteDestFile,
                            WDResources.DsResolve_ResolveDataShortcut,
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    bValid = false;
                }


            }

            // The file-name warning is not cleared here; it is recomputed only in existing mode
            // with a non-empty target path.
            if (bValid)
            {
                // everything is good
                ValidationNoteSrc = string.Empty;
                ValidationNoteDestFile = string.Empty;
                ValidationNoteDestFolder = string.Empty;
            }

                return bValid;
        }

     #endregion



        /// <summary>
        /// Copies another item's state into this one, assigning only values that differ. This way,
        /// unchanged properties raise no notifications and setters with side effects do not run
        /// needlessly.
        /// </summary>
        public void UpdateFrom(DsResolveItemVm item, bool revalidateAll = false)
        {


            if (Name != item.Name)
                Name = item.Name;
            if (Type != item.Type)
                Type = item.Type;

            if (InitialFilePath != item.InitialFilePath)
                InitialFilePath = item.InitialFilePath;
            if (OrigFilePath != item.OrigFilePath)
                OrigFilePath = item.OrigFilePath;

            // Switches mode by setting the side that becomes true, because the mode setters only
            // notify and validate on a true value.
            if (IsCreateNew != item.IsCreateNew)
            {
                if (item.IsCreateNew)
                {
                    IsCreateNew = true;
                }
                else
                {
                    IsFromExisting = true;
                }
            }

            // common among all 
            bool bUpdatePath = false;


            // The id and local path travel with whichever path changed. They are assigned before
            // the path so that PathToExisting's immediate Validate sees the new id.
            if (PathToExisting != item.PathToExisting)
            {
                OdmaId = item.OdmaId;
                LocalPath = item.LocalPath;
                PathToExisting = item.PathToExisting;
                bUpdatePath = true;
            }

            if (PathToNew != item.PathToNew)
            {
                OdmaId = item.OdmaId;
                LocalPath = item.LocalPath;
                PwFolderPath = item.PwFolderPath;
                PathToNew = item.PathToNew;
                bUpdatePath = true;
            }

            // Callbacks are copied unconditionally so that a copy made by EditItem can browse.
            RebrowseToNew = item.RebrowseToNew;
            RebrowseToExisting = item.RebrowseToExisting;
            RebrowseToSource = item.RebrowseToSource;

            // update wpf dashboard data
            if (bUpdatePath && PathChanged != null)
            {
                // Fires once even when both paths changed.
                PathChanged(this);
            }


            // This ValidateAll is silent, so the call shows no box, though PathToExisting's setter
            // above may.
            if (revalidateAll )
                ValidateAll();

        }



        /// <summary>
        /// Update from an item in dropdown list that include the extended data.
        /// </summary>
        /// <param name="item"></param>
        public void UpdatePathFrom(DsResolveItemVm item)
        {
            // Unlike UpdateFrom, this copies values without comparing them and takes only the
            // fields of the source item's mode: id, PathToNew and PwFolderPath for create-new, id
            // and PathToExisting otherwise. It raises no PathChanged and ends with a silent
            // ValidateAll.
            if (IsCreateNew != item.IsCreateNew)
            {
                if (item.IsCreateNew)
                {
                    IsCreateNew = true;
                }
                else
                {
                    IsFromExisting = true;
                }
            }

            LocalPath = item.LocalPath;
            if (OrigFilePath != item.OrigFilePath)
                OrigFilePath = item.OrigFilePath;

          
            if (item.IsCreateNew)
            {
                OdmaId = item.OdmaId;
                PathToNew = item.PathToNew;
                PwFolderPath = item.PwFolderPath;
            }
            else
            {
                OdmaId = item.OdmaId;
                PathToExisting = item.PathToExisting;
            }

            ValidateAll();
        }

        #endregion

    }
    
}
