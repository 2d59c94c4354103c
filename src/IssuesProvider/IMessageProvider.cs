using System;
using System.Windows;

namespace IssuesProvider
{
    /// <summary>
    /// Provides communication channel for Issue Sample object to the Host
    /// </summary>
    public interface IMessageProvider
    {
        /// <summary>
        /// Hosts window handle (used to set MessageBox owner)
        /// </summary>
        IntPtr MainWindow { get; }

        /// <summary>
        /// Logs a message in log service and between Issue Sample COM objects
        /// </summary>
        /// <param name="message">Error message</param>
        /// <param name="severity">Error type/severity</param>
        /// <param name="userVisible">If true, log will appear in visible log panels</param>
        /// <param name="exp">Related exception if any</param>
        void LogMessage(string message, LogSeverity severity = LogSeverity.Info, bool userVisible = false, Exception exp = null);

        /// <summary>
        /// Display message box to user.
        /// </summary>
        MessageBoxResult MsgBox(string message, string caption, MessageBoxButton btn = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.Error);
    }
}
