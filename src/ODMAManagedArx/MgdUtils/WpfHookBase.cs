using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using System.Runtime;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace ODMAManagedArx.MgdUtils
{
    /// <summary>
    /// Base class for all WPF windows.
    /// </summary>
    public abstract class WpfHookBase : IHook
    {
        public abstract void ProcessWpfWindow(System.Windows.Window window);

        public WinHooks WinHook { get; set; }

        /// <summary>
        /// Windows without a WPF HwndSource, or whose root visual is not a Window, are skipped.
        /// Only WPF windows reach ProcessWpfWindow.
        /// </summary>
        public void ProcessWindow(IntPtr hwnd)
        {
            var source = HwndSource.FromHwnd(hwnd);
            if (source == null)
                return;

            var window = source.RootVisual as System.Windows.Window;
            if (window == null)
                return;

            ProcessWpfWindow(window);
        }
    }
}
