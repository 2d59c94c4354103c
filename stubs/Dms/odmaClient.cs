// Stand-in for the DMS client: a small working replacement over a local repository folder.
// The folder is named by the environment variable DMS_REPOSITORY; every file under it is a DMS
// document whose ODMA id is OdmaPrefix + its path relative to the folder. Log lines go to the file
// that DMS_LOG names (dms-client.log in the temporary folder by default).
using System;
using System.IO;
using System.Text;

namespace ODMAManagedArx
{
    public static class odmaClient
    {
        public const string OdmaPrefix = @"::ODMA\LOCALDMS\";

        public enum LOGGER_SEVERITY { LOG_INFO, LOG_WARNING, LOG_ERROR }

        public enum ErrorCodes
        {
            ODMACL_Success = 0,
            ODMACL_Cancel = 1,
            ODMACL_ProcessInApp = 2,
            ODMACL_DocumentNotFound = 3
        }

        public enum DocumentOpenMode { DOCUMENTOPEN_ReadOnly, DOCUMENTOPEN_ReadWrite }

        public enum DocumentType { DOCUMENTTYPE_Default }

        /// <summary>The repository folder, or null when no repository is set</summary>
        public static string Repository
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("DMS_REPOSITORY");
                return string.IsNullOrEmpty(folder) ? null : Path.GetFullPath(folder);
            }
        }

        private static readonly object LogLock = new object();

        public static void writeLogMessage(LOGGER_SEVERITY severity, string message)
        {
            var log = Environment.GetEnvironmentVariable("DMS_LOG");
            lock (LogLock)
                File.AppendAllText(string.IsNullOrEmpty(log) ? Path.Combine(Path.GetTempPath(), "dms-client.log") : log,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {severity} {message}{Environment.NewLine}");
        }

        public static void RecordFeatureCommandUsage(string feature)
        {
            writeLogMessage(LOGGER_SEVERITY.LOG_INFO, "feature used: " + feature);
        }

        /// <summary>
        /// Lets the user pick a document of the repository; its path goes into filePath.
        /// Without a repository the application's own dialog is to be used.
        /// </summary>
        public static int documentSelectAndOpen(StringBuilder filePath, int size, ref DocumentOpenMode mode, DocumentType type, string defaultName, string filter)
        {
            var repository = Repository;
            if (repository == null)
                return (int)ErrorCodes.ODMACL_ProcessInApp;

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                InitialDirectory = repository,
                FileName = defaultName ?? "",
                Filter = filter.TrimEnd('|'),
                ReadOnlyChecked = mode == DocumentOpenMode.DOCUMENTOPEN_ReadOnly
            };
            if (dlg.ShowDialog() != true)
                return (int)ErrorCodes.ODMACL_Cancel;
            if (GetOdmaId(dlg.FileName) == null)
                return (int)ErrorCodes.ODMACL_DocumentNotFound;
            return SetText(filePath, dlg.FileName, size);
        }

        public static bool GetOdmaIdByLocalPath(string localPath, StringBuilder odmaId)
        {
            var id = GetOdmaId(localPath);
            if (id == null)
                return false;
            odmaId.Clear().Append(id);
            return true;
        }

        public static int getDocumentPathByOdmaId(string odmaId, StringBuilder documentPath, int size)
        {
            var path = GetDocumentPath(odmaId);
            return path == null ? (int)ErrorCodes.ODMACL_DocumentNotFound : SetText(documentPath, path, size);
        }

        internal static string GetOdmaId(string localPath)
        {
            var root = RepositoryRoot;
            if (root == null || string.IsNullOrEmpty(localPath))
                return null;
            var fullPath = Path.GetFullPath(localPath);
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
                return null;
            return OdmaPrefix + fullPath.Substring(root.Length);
        }

        internal static string GetDocumentPath(string odmaId)
        {
            var path = PathOfId(odmaId);
            return path != null && File.Exists(path) ? path : null;
        }

        /// <summary>The full path an id names inside the repository, whether it exists or not</summary>
        internal static string PathOfId(string odmaId)
        {
            var root = RepositoryRoot;
            if (root == null || odmaId == null || !odmaId.StartsWith(OdmaPrefix, StringComparison.OrdinalIgnoreCase))
                return null;
            var path = Path.GetFullPath(Path.Combine(root, odmaId.Substring(OdmaPrefix.Length)));
            return path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path : null;
        }

        /// <summary>The repository folder ending in a separator, or null when no repository is set</summary>
        private static string RepositoryRoot
        {
            get
            {
                var repository = Repository;
                return repository == null ? null : repository.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        private static int SetText(StringBuilder target, string text, int size)
        {
            if (text.Length >= size)
                return (int)ErrorCodes.ODMACL_DocumentNotFound;
            target.Clear().Append(text);
            return (int)ErrorCodes.ODMACL_Success;
        }
    }
}
