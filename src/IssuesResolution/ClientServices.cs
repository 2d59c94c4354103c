using System;
using System.Runtime.InteropServices;
using System.Windows;
using IssuesProvider;
using ODMAManagedArx;
using SignIn;

namespace IssuesResolution
{
    /// <summary>
    /// The host's services for the issue client: its window, the DMS client's log, message boxes
    /// owned by the host window, and the sign-in service's token and user.
    /// </summary>
    internal class ClientServices : IClientServices
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        public IntPtr MainWindow => Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle;

        public void LogMessage(string message, LogSeverity severity = LogSeverity.Info, bool userVisible = false, Exception exp = null)
        {
            var level = severity == LogSeverity.Error ? odmaClient.LOGGER_SEVERITY.LOG_ERROR
                : severity == LogSeverity.Warning ? odmaClient.LOGGER_SEVERITY.LOG_WARNING
                : odmaClient.LOGGER_SEVERITY.LOG_INFO;
            odmaClient.writeLogMessage(level, exp == null ? message : message + " " + exp);
        }

        /// <remarks>The WPF button, image and result values are those of the Win32 message box.</remarks>
        public MessageBoxResult MsgBox(string message, string caption, MessageBoxButton btn = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Error)
        {
            return (MessageBoxResult)MessageBox(MainWindow, message, caption, (uint)btn | (uint)image);
        }

        public string GetToken(string party) => SignInService.GetToken(party);

        public string CurrentUserName => SignInService.UserName;

        public string CurrentUserDisplay => SignInService.UserDisplayName;

        public event EventHandler<SignInStatusChangedEventArgs> SignInStatusChanged;

        public ClientServices()
        {
            SignInService.StatusChanged += (sender, signedIn) =>
                SignInStatusChanged?.Invoke(this, new SignInStatusChangedEventArgs { Change = signedIn });
        }
    }
}
