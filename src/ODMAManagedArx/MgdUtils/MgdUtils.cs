/*
 * Declares a window-processing hook with a settable WinHooks reference, and a callback invoked on
 * unhook.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;

namespace ODMAManagedArx.MgdUtils
{
    public interface IHook
    {
        void ProcessWindow(IntPtr hwnd);

        WinHooks WinHook {get; set;}
    }
    
    public interface IUnhookHandler
    {
        void OnUnhook();
    }
}
