/*
 * Extends the block palette and ribbon insert commands with a document-management file selection
 * step. `IntegratePalette` reads the palette host's non-public tab fields and rebuilds each tab's
 * visuals. It then hooks the insert buttons, the libraries browse button and the libraries combo
 * box so that their mouse presses and commands go through the `odmaClient` selection dialog first.
 * When that dialog yields a path, the built-in action runs inside a `WinHooks` scope whose
 * `FileNameHook` carries the path. The ribbon's "insert" menu items get a replacement command that
 * calls `IntegratePalette` before delegating to the host's own commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

using Autodesk.AutoCAD.ApplicationServices;

using Autodesk.AutoCAD.Windows.BlockStream;

using ODMAManagedArx.MgdUtils;
using IssuesPresentation.Utils;

using Autodesk.Windows;

using System.Reflection;
using Autodesk.AutoCAD.Windows.BlockStream.BlockLibraries.View;

namespace ODMAManagedArx
{
    public class BlocksPalette
    {
        /// <summary>
        /// Set only once both the browse button and the libraries combo have been hooked; until
        /// then every `IntegratePalette` call repeats its whole lookup and rebuild.
        /// </summary>
        private bool _paletteInitialized;
        // create event handler
        private EventHandler<RibbonItemEventArgs> _ribbonItemInitializedHandler;
        /// <summary>
        /// Delegates are created once in the constructor, so every subscription and unsubscription
        /// uses the same instance.
        /// </summary>
        private MouseButtonEventHandler _fileSelectionButtonHandler;

        // control id from AutoCAD blockFileSelectComboControlId
        private const int comboBoxID = 13006;

        private static BlocksPalette _instance;

        private CurrentTab _currentDrawingTab;
        private LibrariesTab _otherDrawingTab;
        private RecentTab _recentDrawingTab;
        /// <summary>
        /// Kept as `object` because the host may have no favorites tab field; when present it is
        /// cast to `DependencyObject` for the insert-button hook.
        /// </summary>
        private object _favoritesTab;

        internal LibrariesTab OtherDrawingTab
        {
            get { return _otherDrawingTab; }
        }

        private BlocksPalette()
        {
            _fileSelectionButtonHandler = new MouseButtonEventHandler(FileSelectionButton_Click);
            _ribbonItemInitializedHandler = new EventHandler<RibbonItemEventArgs>(RibbonItemInitialized);
            _insertBlockButtonHandler = new MouseButtonEventHandler(InsertBlockButton_Click);
        }
        /// <summary>
        /// Ribbon items are offered here as they initialize. Only menu items tagged "insert" get
        /// their command handler swapped for `OverloadRibbonButtonsCmd`.
        /// </summary>
        private void RibbonItemInitialized(object sender, RibbonItemEventArgs e)
        {
            var mnuItem = e.Item as RibbonMenuItem;
            if (mnuItem == null) 
                return;
            // The tag is lowered before comparing, so "Insert" and "INSERT" match too; items
            // without a tag are left alone.
            if (mnuItem.Tag != null && mnuItem.Tag.ToString().ToLower().Equals("insert"))
                mnuItem.CommandHandler = new OverloadRibbonButtonsCmd();
        }

        /// <summary>
        /// Get singleton instance of BlocksPalette.
        /// </summary>
        public static BlocksPalette Instance
        {
            get
            {
                // Created lazily on first access; every later access returns that same object,
                // which holds the hook state.
                if (_instance == null)
                    _instance = new BlocksPalette();

                return _instance;
            }
        }

        /// <summary>
        /// Returns at once after a successful run; otherwise it locates the tabs, rebuilds them and
        /// attaches all the hooks.
        /// </summary>
        public void IntegratePalette()
        {
            if (_paletteInitialized)
                return;

            // get current tabs
            object tab = BlockStreamPaletteTabsHost.Instance.GetType().InvokeMember("mCurrentTab", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, BlockStreamPaletteTabsHost.Instance, null);

            // A null current tab means the host has not built its tabs yet, so its initializer is
            // called and the field is read again.
            if (tab == null)
            {
                BlockStreamPaletteTabsHost.Instance.GetType().InvokeMember("initializePaletteTabsAndResizeIfNecessary", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.InvokeMethod, null, BlockStreamPaletteTabsHost.Instance, null);
                tab = BlockStreamPaletteTabsHost.Instance.GetType().InvokeMember("mCurrentTab", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, BlockStreamPaletteTabsHost.Instance, null);
            }

            if (tab != null)
                _currentDrawingTab = tab as CurrentTab;

            tab = BlockStreamPaletteTabsHost.Instance.GetType().InvokeMember("mRecentTab", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, BlockStreamPaletteTabsHost.Instance, null);
            if (tab != null)
                _recentDrawingTab = tab as RecentTab;

            tab = BlockStreamPaletteTabsHost.Instance.GetType().InvokeMember("mLibrariesTab", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, BlockStreamPaletteTabsHost.Instance, null);
            if (tab != null)
                _otherDrawingTab = tab as LibrariesTab;

            try
            {
                // Reset first so that, if the favorites read throws, `tab` no longer holds the
                // libraries tab and it is not stored as favorites.
                tab = null;
                tab = BlockStreamPaletteTabsHost.Instance.GetType().InvokeMember("mFavoritesTab", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, BlockStreamPaletteTabsHost.Instance, null);
            }
            catch (Exception) { }

            if (tab != null)
                _favoritesTab = tab;

            // Without all three core tabs nothing is hooked and `_paletteInitialized` stays false,
            // so a later call tries again.
            if (_currentDrawingTab != null && _recentDrawingTab != null && _otherDrawingTab != null)
            {
                MethodInfo methodInfoToInvoke = null;

                try
                {
                    methodInfoToInvoke = BlockStreamPaletteTabsHost.Instance.PaletteTabs.GetType().GetMethod("switchVisualBrowser", BindingFlags.Public | BindingFlags.Instance);
                }
                catch (Exception) { }

                if (null == methodInfoToInvoke)
                {
                    odmaClient.writeLogMessage(odmaClient.LOGGER_SEVERITY.LOG_ERROR, "Block palette: missing switchVisualBrowser method");
                    return;
                }

                ParameterInfo[] paramInfos = methodInfoToInvoke.GetParameters();
                // The `pars` array below fills exactly three slots, so any other signature is
                // logged and skipped rather than invoked.
                if (3 != paramInfos.Length)
                {
                    odmaClient.writeLogMessage(odmaClient.LOGGER_SEVERITY.LOG_ERROR, "Block palette: unrecognized switchVisualBrowser method parameters");
                    return;
                }
                // save the last used tab
                int lastTab = (int)BlockStreamPaletteTabsHost.Instance.GetType().InvokeMember("mLastActiveTabIndex", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.GetField, null, BlockStreamPaletteTabsHost.Instance, null);

                // re-initialize all tabs so they are able to react on switchVisualBrowser
                List<int> tabs = new List<int>(0);
                // Tabs are rebuilt in this order: current, recent, libraries, then favorites only
                // if that tab exists.
                tabs.Add(BlockStreamPaletteTabsHost.Instance.CURRENT_DRAWING_TAB_INDEX);
                tabs.Add(BlockStreamPaletteTabsHost.Instance.RECENT_TAB_INDEX);
                tabs.Add(BlockStreamPaletteTabsHost.Instance.LIBRARIES_TAB_INDEX);
                if (_favoritesTab != null)
                    tabs.Add(BlockStreamPaletteTabsHost.Instance.FAVORITES_TAB_INDEX);

                // Slot 0 is overwritten with each tab index in the loop; `true` and the empty
                // string are passed unchanged on every call.
                object[] pars = new object[3];
                pars[0] = 0;
                pars[1] = true;
                pars[2] = "";

                foreach (var tabIndex in tabs)
                {
                    pars[0] = tabIndex;

                    // Each tab is activated before `switchVisualBrowser` runs on it. Afterwards
                    // the tab saved in `lastTab` is activated again, so the user ends on the same
                    // tab.
                    BlockStreamPaletteTabsHost.Instance.PaletteTabs.Activate(tabIndex);
                    // re-create visuals
                    methodInfoToInvoke.Invoke(BlockStreamPaletteTabsHost.Instance.PaletteTabs, pars);
                }
                // restore the previously active tab
                BlockStreamPaletteTabsHost.Instance.PaletteTabs.Activate(lastTab);


                // The results are ignored: a tab without an insert button simply gets no hook.
                OverloadInsertBlockButton(_currentDrawingTab);
                OverloadInsertBlockButton(_otherDrawingTab);
                OverloadInsertBlockButton(_recentDrawingTab);
                if (_favoritesTab != null)
                    OverloadInsertBlockButton(_favoritesTab as DependencyObject);

                // overload browse button and libraries combo box
                if (OverloadFileSelectionButton(_otherDrawingTab) &&
                    OverloadLibrariesComboBox(_otherDrawingTab))
                    _paletteInitialized = true;
            }
        }

        internal void OverloadRibbonCommands()
        {
            // Subscribes to ribbon item initialization so that items created afterwards reach
            // `RibbonItemInitialized`.
            ComponentManager.ItemInitialized += _ribbonItemInitializedHandler;
        }

        /// <summary>
        /// Hooks the preview mouse press rather than `Click`, so the DMS dialog runs before the
        /// button's own handling; returns false when the named button is not in the tree.
        /// </summary>
        private bool OverloadFileSelectionButton(DependencyObject parent)
        {
            var selectionButton = VisualTreeUtils.GetControlChild<Button>(parent, "Button_FileFolderBrowser");
            if (selectionButton != null)
            {
                selectionButton.PreviewMouseLeftButtonDown += _fileSelectionButtonHandler;
                return true;
            }

            return false;
        }

        private LibrariesComboBox _librariesCombo;
        ExecutedRoutedEventHandler _previewExecutedHandler;

        /// <summary>
        /// The combo is looked up once and cached. Its command bindings are subscribed only while
        /// `_previewExecutedHandler` is still null, which prevents double subscription on repeated
        /// calls.
        /// </summary>
        private bool OverloadLibrariesComboBox(DependencyObject parent)
        {
            if (_librariesCombo == null)
                _librariesCombo = VisualTreeUtils.GetControlChild<LibrariesComboBox>(parent, "ComboBox_Libraries");
        
            if (_librariesCombo != null
                && _previewExecutedHandler == null)
            {
                // For example, a combo with two bindings gets the handler created on the first
                // pass and attached to both. With zero bindings the handler stays null, so false
                // is returned and a later call retries.
                for (int i = 0; i < _librariesCombo.CommandBindings.Count; i++)
                {
                    if(_previewExecutedHandler == null)
                        _previewExecutedHandler = new ExecutedRoutedEventHandler(LibrariesCombo_PreviewExecuted);
                    _librariesCombo.CommandBindings[i].PreviewExecuted += _previewExecutedHandler;
                }
                if (_previewExecutedHandler != null)
                    return true;
            }
            return false;
        }

        MouseButtonEventHandler _insertBlockButtonHandler;
        /// <summary>
        /// Finds the "btInsertDwgAsBlk" button inside the given tab and hooks its preview mouse
        /// press; false if absent.
        /// </summary>
        private bool OverloadInsertBlockButton(DependencyObject parent)
        {
            var insertButton = VisualTreeUtils.GetControlChild<Button>(parent, "btInsertDwgAsBlk");
            if (insertButton != null)
            {
                insertButton.PreviewMouseLeftButtonDown += _insertBlockButtonHandler;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the DMS select-and-open dialog read-only, with a 255-character path buffer and a
        /// filter limited to dwg, dws, dwt and dxf files.
        /// </summary>
        private odmaClient.ErrorCodes SelectFileDlg(ref StringBuilder filePath)
        {
            odmaClient.DocumentOpenMode eMode = odmaClient.DocumentOpenMode.DOCUMENTOPEN_ReadOnly;
            return (odmaClient.ErrorCodes)odmaClient.documentSelectAndOpen(filePath, 255, ref eMode, odmaClient.DocumentType.DOCUMENTTYPE_Default, null, @"*.dwg|*.dwg|*.dws|*.dws|*.dwt|*.dwt|*.dxf|*.dxf||");
        }

        /// <summary>
        /// Handles the libraries browse button. The press is marked handled, so the button does not
        /// click on its own. A non-empty DMS path is then fed to the built-in click through the
        /// hook.
        /// </summary>
        private void FileSelectionButton_Click(object sender, MouseButtonEventArgs e)
        {
            var senderAsButton = sender as Button;

            e.Handled = true;
            var fileToLoad = ProcessFileSelection(senderAsButton);
            if (string.IsNullOrEmpty(fileToLoad))
                return;

            odmaClient.RecordFeatureCommandUsage("insert");

            // The `WinHooks` scope is disposed as soon as the raised click returns, so the hook
            // with `FileNameToSelect` lives only while the built-in handler runs.
            var hook = new FileNameHook(comboBoxID, false, true);
            hook.FileNameToSelect = fileToLoad;
            using (WinHooks wh = new WinHooks(hook))
            {
                // use ui file selection once file selction is approved
                senderAsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        /// <summary>
        /// Intercepts the libraries combo's commands. It finds the binding for `e.Command` and may
        /// show the DMS dialog before running that binding's own `Executed` delegate. `e` is always
        /// marked handled.
        /// </summary>
        private void LibrariesCombo_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Starts at `ProcessInApp`, so with DMS disabled the later checks fall through to
            // running the plain handler without a hook.
            odmaClient.ErrorCodes retVal = odmaClient.ErrorCodes.ODMACL_ProcessInApp;
            StringBuilder filePath = new StringBuilder(255);
            ExecutedRoutedEventHandler handler;
            CommandBinding commandBinding;

            foreach (var cb in _librariesCombo.CommandBindings)
            {
                commandBinding = cb as CommandBinding;
                if (commandBinding.Command.Equals(e.Command))
                {
                    // Detached while the command runs, because `e.Command.Execute` or the handler
                    // could route back through this binding and re-enter this method.
                    commandBinding.PreviewExecuted -= _previewExecutedHandler;

                    // Reads the binding's `Executed` delegate so it can be called directly, with
                    // or without the file-name hook around it.
                    handler = Reflection.GetField(commandBinding, "Executed") as ExecutedRoutedEventHandler;

                    if (handler != null)
                    {
                        if (DmsOnOffCommandHandler.Instance.DmsEnabled)
                        {
                            retVal = SelectFileDlg(ref filePath);
                        }

                        // Zero counts as a successful selection and runs the handler inside the
                        // hook. `Cancel` runs nothing. Any other code, including `ProcessInApp`,
                        // runs the handler unchanged.
                        if (retVal == 0)
                        {
                            odmaClient.RecordFeatureCommandUsage("insert");

                            var hook = new FileNameHook(comboBoxID, false, true);
                            hook.FileNameToSelect = filePath.ToString();
                            using (WinHooks wh = new WinHooks(hook))
                            {
                                handler(sender, e);
                            }
                        }
                        else if (odmaClient.ErrorCodes.ODMACL_Cancel != retVal)
                        {
                            handler(sender, e);
                        }
                    }
                    else
                    {
                        e.Command.Execute(e.Parameter);
                    }
                    // Handled, so that the command does not run once more after this handler.
                    e.Handled = true;
                    // Reattached so the next execution of this command is intercepted again;
                    // `break` stops after the first matching binding.
                    commandBinding.PreviewExecuted += _previewExecutedHandler;
                    break;
                }
            }
        }
        /// <summary>
        /// Same flow as the browse button, but `SetInitialFolder` is also set on the hook before
        /// the insert button's built-in click is raised.
        /// </summary>
        private void InsertBlockButton_Click(object sender, MouseButtonEventArgs e)
        {
            var senderAsButton = sender as Button;

            e.Handled = true;
            var fileToLoad = ProcessFileSelection(senderAsButton);
            if (string.IsNullOrEmpty(fileToLoad))
                return;

            odmaClient.RecordFeatureCommandUsage("insert");
            
            var hook = new FileNameHook(comboBoxID, false, true);
            hook.FileNameToSelect = fileToLoad;
            hook.SetInitialFolder = true;
            using (WinHooks wh = new WinHooks(hook))
            {
                // use ui file selection once file selction is approved
                senderAsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
        }

        /// <summary>
        /// Returns the DMS-chosen path, or "" when the caller should stop. With DMS off, or when
        /// the dialog answers `ProcessInApp`, the button's normal click is raised first, because
        /// the press was already marked handled. Cancel and other non-zero codes return "" with no
        /// click.
        /// </summary>
        private string ProcessFileSelection(Button button)
        {
            if (!DmsOnOffCommandHandler.Instance.DmsEnabled)
            {
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                return "";
            }

            StringBuilder filePath = new StringBuilder(255);

            var retVal = SelectFileDlg(ref filePath);
            if (odmaClient.ErrorCodes.ODMACL_ProcessInApp == retVal)
            {
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                return "";
            }

            if (retVal != 0)
                return "";

            return filePath.ToString();
        }
        /// <summary>
        /// Stands in for the ribbon's insert menu items. It matches the item's `AutomationName`
        /// against three fixed labels and forwards to the palette host's matching command.
        /// </summary>
        private class OverloadRibbonButtonsCmd : ICommand
        {
            const string _recentBlocksCmdId = "Recent Blocks...";
            const string _otherDrawingsBlocksCmdId = "Blocks from Libraries...";
            const string _favouriteBlocksCmdId = "Favorite Blocks...";

            public event EventHandler CanExecuteChanged;
            public bool CanExecute(object parameter)
            {
                var mnuItem = parameter as RibbonMenuItem;
                if (mnuItem == null)
                    return false;

                if (_recentBlocksCmdId.Equals(mnuItem.AutomationName))
                    return BlockStreamPaletteTabsHost.Instance.SelectBlockFromRecentDrawing.CanExecute(parameter);

                if (_otherDrawingsBlocksCmdId.Equals(mnuItem.AutomationName))
                    return BlockStreamPaletteTabsHost.Instance.SelectBlockFromLibraries.CanExecute(parameter);

                if (_favouriteBlocksCmdId.Equals(mnuItem.AutomationName))
                {
                    // Favorites are reached by reflection since the host may lack that property;
                    // if it is missing, the item reports it cannot execute.
                    var cmdProp = BlockStreamPaletteTabsHost.Instance.GetType().GetProperty("SelectBlockFromFavoriteBlocks", BindingFlags.Public | BindingFlags.Instance);

                    if (null == cmdProp)
                        return false;

                    var cmd = cmdProp.GetValue(BlockStreamPaletteTabsHost.Instance);
                    return (bool)(cmd.GetType().InvokeMember("CanExecute", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, cmd, new object[] { parameter }));
                }

                // Items with unrecognized names report executable; `Execute` does nothing for
                // them.
                return true;
            }


            public void Execute(object parameter)
            {
                // Ensures the palette hooks exist before any command opens the palette.
                BlocksPalette.Instance.IntegratePalette();

                var mnuItem = parameter as RibbonMenuItem;
                if (mnuItem == null)
                    return;

                if (_recentBlocksCmdId.Equals(mnuItem.AutomationName))
                {
                    BlockStreamPaletteTabsHost.Instance.SelectBlockFromRecentDrawing.Execute(parameter); return;
                }

                if (_otherDrawingsBlocksCmdId.Equals(mnuItem.AutomationName))
                {

                    // The DMS dialog is offered only when the libraries tab has no data source URL
                    // yet and DMS is enabled.
                    if (String.IsNullOrEmpty(BlocksPalette.Instance._otherDrawingTab.DataSource.DataSourceUrl)
                        && DmsOnOffCommandHandler.Instance.DmsEnabled)
                    {
                        StringBuilder filePath = new StringBuilder(255);
                        odmaClient.ErrorCodes retVal = BlocksPalette.Instance.SelectFileDlg(ref filePath);
                        // Success and cancel both run the host command inside the hook. Other
                        // codes fall through to the plain call after this block.
                        if (odmaClient.ErrorCodes.ODMACL_Cancel == retVal ||
                            retVal == 0)
                        {
                            //Analytics
                            if (retVal == 0)
                                odmaClient.RecordFeatureCommandUsage("insert");

                            var hook = new FileNameHook(comboBoxID, false, true);
                            hook.FileNameToSelect = filePath.ToString();
                            // On cancel the hook receives an empty path plus `CancelDlg`, and
                            // usage is recorded only on success.
                            hook.CancelDlg = odmaClient.ErrorCodes.ODMACL_Cancel == retVal;
                            using (WinHooks wh = new WinHooks(hook))
                            {
                                BlockStreamPaletteTabsHost.Instance.SelectBlockFromLibraries.Execute(parameter);
                            }
                            return;
                        }
                    }
                    BlockStreamPaletteTabsHost.Instance.SelectBlockFromLibraries.Execute(parameter);
                    return;
                }

                if (_favouriteBlocksCmdId.Equals(mnuItem.AutomationName))
                {
                    // Looked up by reflection as in `CanExecute`; a missing property makes this a
                    // no-op.
                    var cmdProp = BlockStreamPaletteTabsHost.Instance.GetType().GetProperty("SelectBlockFromFavoriteBlocks", BindingFlags.Public | BindingFlags.Instance);

                    if (null == cmdProp)
                        return;

                    var cmd = cmdProp.GetValue(BlockStreamPaletteTabsHost.Instance);
                    cmd.GetType().InvokeMember("Execute", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, cmd, new object[] { parameter });
                }
            }
        }
    }
}
