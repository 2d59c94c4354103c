using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace CivilDataShortcut.Presentation.DsResolve
{




    /// <summary>
    /// Contains Extension methods for results from win32 method wrappers
    /// </summary>
    public static class WndExtensions
    {
        /// <summary>
        /// Converts the hwnd of the visual to a wpf legacy dlg window.
        /// </summary>
        /// <param name="v">The wpf Visual item.</param>
        /// <returns></returns>
        public static System.Windows.Forms.IWin32Window Get32Wnd(this Visual v)
        {
            // The visual must already be hosted in a window with a handle. Otherwise FromVisual
            // gives null and reading Handle throws.
            var src = PresentationSource.FromVisual(v) as HwndSource;
            // The raw handle is wrapped so Windows Forms dialogs can take the WPF window as their
            // owner.
            return new LegacyWindow(src.Handle);
        }

        // Wrapper class to hold the window details
        private class LegacyWindow : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _hWnd;
            public LegacyWindow(IntPtr hWnd)
            {
                _hWnd = hWnd;
            }

            IntPtr System.Windows.Forms.IWin32Window.Handle
            {
                get { return _hWnd; }
            }
        }
    }


}
