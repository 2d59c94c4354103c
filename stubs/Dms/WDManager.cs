// Stand-in for the DMS client's document manager that the data-shortcut dialogs use: monikers
// of the documents and folders of the same repository folder as odmaClient.
using System.IO;
using ODMAManagedArx;

namespace CivilDataShortcut.Helpers
{
    public static class WDManager
    {
        public static DmsMonikers Dms { get; } = new DmsMonikers();

        public class DmsMonikers
        {
            /// <summary>The folder that holds the document of the id; empty when there is none</summary>
            public string GetFolderMoniker(string odmaId)
            {
                var folder = Path.GetDirectoryName(odmaClient.PathOfId(odmaId) ?? "");
                return !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? folder : string.Empty;
            }

            /// <summary>The document of the id; empty when there is none</summary>
            public string GetFileMoniker(string odmaId)
            {
                return odmaClient.GetDocumentPath(odmaId) ?? string.Empty;
            }
        }
    }
}
