using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ODMAManagedArx.MgdUtils
{
    /// <summary>
    /// In the host's file dialog that holds the control controlId, puts FileNameToSelect in and
    /// confirms it, or cancels the dialog when CancelDlg is set.
    /// </summary>
    public class FileNameHook : IHook
    {
        private const int WM_SETTEXT = 0x000C;
        private const int WM_COMMAND = 0x0111;
        private const int IDOK = 1;
        private const int IDCANCEL = 2;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDlgItem(IntPtr hDlg, int nIDDlgItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private readonly int _controlId;
        private readonly bool _handleEveryDialog;
        private readonly bool _confirmDialog;
        private bool _handled;

        /// <param name="controlId">the file-name control that marks the dialog</param>
        /// <param name="handleEveryDialog">false: only the first matching dialog is handled</param>
        /// <param name="confirmDialog">true: the dialog is confirmed once the file name is in</param>
        public FileNameHook(int controlId, bool handleEveryDialog, bool confirmDialog)
        {
            _controlId = controlId;
            _handleEveryDialog = handleEveryDialog;
            _confirmDialog = confirmDialog;
        }

        public string FileNameToSelect { get; set; }

        /// <summary>Go to the file's folder before the file name is put in</summary>
        public bool SetInitialFolder { get; set; }

        /// <summary>Cancel the dialog instead</summary>
        public bool CancelDlg { get; set; }

        public WinHooks WinHook { get; set; }

        public void ProcessWindow(IntPtr hwnd)
        {
            if (_handled && !_handleEveryDialog)
                return;
            var fileNameControl = GetDlgItem(hwnd, _controlId);
            if (fileNameControl == IntPtr.Zero)
                return;
            _handled = true;

            if (CancelDlg)
            {
                PostMessage(hwnd, WM_COMMAND, (IntPtr)IDCANCEL, IntPtr.Zero);
                return;
            }
            if (SetInitialFolder)
            {
                // confirming a folder name makes the dialog go there
                SendMessage(fileNameControl, WM_SETTEXT, IntPtr.Zero, Path.GetDirectoryName(FileNameToSelect));
                SendMessage(hwnd, WM_COMMAND, (IntPtr)IDOK, IntPtr.Zero);
            }
            SendMessage(fileNameControl, WM_SETTEXT, IntPtr.Zero, FileNameToSelect);
            if (_confirmDialog)
                PostMessage(hwnd, WM_COMMAND, (IntPtr)IDOK, IntPtr.Zero);
        }
    }
}
