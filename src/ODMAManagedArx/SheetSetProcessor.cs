using System.Text;

namespace ODMAManagedArx
{
    /// <summary>
    /// Finds where drawings stand in the DMS.
    /// </summary>
    public class SheetSetProcessor
    {
        /// <summary>
        /// The DMS location (ODMA id) of a drawing; empty when it is not in the DMS.
        /// </summary>
        public static string GetFileDMSLocation(string path)
        {
            var odmaId = new StringBuilder(255);
            return !string.IsNullOrEmpty(path) && odmaClient.GetOdmaIdByLocalPath(path, odmaId) ? odmaId.ToString() : string.Empty;
        }
    }
}
