/*
 * Creates a uniquely named temporary folder and points the process-wide DMS_REPOSITORY and DMS_LOG
 * variables at it, with the log file inside that folder, until Dispose clears both variables and
 * deletes the folder with everything in it.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>A temporary repository folder for the DMS stand-in, set as its setting while it lives</summary>
    public sealed class DmsRepository : IDisposable
    {
        public DmsRepository()
        {
            Folder = Path.Combine(Path.GetTempPath(), "dms-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("DMS_REPOSITORY", Folder);
            Environment.SetEnvironmentVariable("DMS_LOG", Path.Combine(Folder, "dms.log"));
        }

        public string Folder { get; }

        /// <summary>
        /// Writes the fixed text "drawing" to a path under the folder, creating any missing
        /// subfolders first, and returns the full path.
        /// </summary>
        public string AddFile(string relativePath)
        {
            var path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "drawing");
            return path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DMS_REPOSITORY", null);
            Environment.SetEnvironmentVariable("DMS_LOG", null);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection run one at a time, so two of them never change these
    /// process-wide variables at once.
    /// </summary>
    [CollectionDefinition("DMS")]
    public class DmsCollection
    {
    }
}
