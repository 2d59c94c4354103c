// Stand-in for the CAD host's user-interface API (ribbon, drawing tabs, block palette, palettes):
// the members the plug-in calls, with plain state, so that the plug-in compiles and its code can run.
// The private members that the plug-in reads by reflection keep their names and kinds.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.BlockStream.BlockLibraries.View;

namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public object Tag { get; set; }
        public string AutomationName { get; set; }
    }

    public class RibbonMenuItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }

    public static class ComponentManager
    {
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        public static void InitializeItem(RibbonItem item) => ItemInitialized?.Invoke(null, new RibbonItemEventArgs(item));
    }
}

namespace Autodesk.AutoCAD.Ribbon
{
    public class RibbonPaletteSet
    {
        public Autodesk.AutoCAD.UserControls.DocumentSwitchControl DocumentSwitchControl { get; set; }
    }

    public static class RibbonServices
    {
        public static RibbonPaletteSet RibbonPaletteSet { get; set; }
    }
}

namespace Autodesk.AutoCAD.UserControls
{
    public class DocumentSwitchControl
    {
        private readonly TabControl tabDrawings = new TabControl();

        public ItemCollection Drawings => tabDrawings.Items;
    }
}

namespace Autodesk.AutoCAD.ViewModel.DocumentSwitch
{
    public class DrawingWindowDataBase
    {
        private ICommand mOpenFileLocationCommand;
        private ICommand mCopyFullFilePathCommand;

        public ICommand OpenFileLocationCommand => mOpenFileLocationCommand;
        public ICommand CopyFullFilePathCommand => mCopyFullFilePathCommand;
    }

    public class DrawingWindowData : DrawingWindowDataBase
    {
        public DrawingWindowData(Document doc) { Doc = doc; Tooltip = doc.Name; }
        public Document Doc { get; }
        public string Tooltip { get; set; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    public class PaletteSet
    {
        public PaletteSet(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// Setting Visible here only stores the flag, whereas in AutoCAD it shows or hides the
        /// palette set window.
        /// </summary>
        public bool Visible { get; set; }
        public Dictionary<string, System.Windows.Media.Visual> Visuals { get; } = new Dictionary<string, System.Windows.Media.Visual>();
        /// <summary>
        /// Each visual is only kept in Visuals under its name, so a second call with the same name
        /// replaces the first. AutoCAD's AddVisual instead adds a new palette holding the control
        /// on every call.
        /// </summary>
        public void AddVisual(string name, System.Windows.Media.Visual control) => Visuals[name] = control;
    }
}

namespace Autodesk.AutoCAD.Windows.BlockStream
{
    public class CurrentTab : UserControl
    {
        public CurrentTab() { Content = new Button { Name = "btInsertDwgAsBlk" }; }
    }

    public class RecentTab : UserControl
    {
        public RecentTab() { Content = new Button { Name = "btInsertDwgAsBlk" }; }
    }

    public class LibrariesDataSource
    {
        public string DataSourceUrl { get; set; }
    }

    public class LibrariesTab : UserControl
    {
        public LibrariesTab()
        {
            var panel = new StackPanel();
            panel.Children.Add(new Button { Name = "btInsertDwgAsBlk" });
            panel.Children.Add(new Button { Name = "Button_FileFolderBrowser" });
            panel.Children.Add(new LibrariesComboBox { Name = "ComboBox_Libraries" });
            Content = panel;
        }

        public LibrariesDataSource DataSource { get; } = new LibrariesDataSource();
    }

    public class PaletteTabs
    {
        public int ActiveIndex { get; private set; }
        public string VisualBrowser { get; private set; }

        public void Activate(int index) => ActiveIndex = index;

        public void switchVisualBrowser(int index, bool recreate, string filter) => VisualBrowser = index + "|" + filter;
    }

    public class BlockStreamPaletteTabsHost
    {
        private CurrentTab mCurrentTab;
        private RecentTab mRecentTab;
        private LibrariesTab mLibrariesTab;
        private int mLastActiveTabIndex;

        public static BlockStreamPaletteTabsHost Instance { get; } = new BlockStreamPaletteTabsHost();

        public int CURRENT_DRAWING_TAB_INDEX => 0;
        public int RECENT_TAB_INDEX => 1;
        public int LIBRARIES_TAB_INDEX => 2;
        public int FAVORITES_TAB_INDEX => 3;

        public PaletteTabs PaletteTabs { get; } = new PaletteTabs();

        public ICommand SelectBlockFromRecentDrawing { get; set; }
        public ICommand SelectBlockFromLibraries { get; set; }

        private void initializePaletteTabsAndResizeIfNecessary()
        {
            mCurrentTab = new CurrentTab();
            mRecentTab = new RecentTab();
            mLibrariesTab = new LibrariesTab();
            mLastActiveTabIndex = CURRENT_DRAWING_TAB_INDEX;
        }
    }
}

namespace Autodesk.AutoCAD.Windows.BlockStream.BlockLibraries.View
{
    public class LibrariesComboBox : ComboBox
    {
    }
}

namespace Interop.ACSMCOMPONENTS24_1Lib
{
    /// <summary>Sheet-set interop: a persistent sheet-set object</summary>
    public interface IAcSmPersist
    {
    }
}
