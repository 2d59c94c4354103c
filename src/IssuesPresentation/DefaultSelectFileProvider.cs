/*
 * Builds an OpenFileDialog filter from a display name and extension patterns, shows the dialog,
 * and returns the chosen path or paths. Both methods are virtual so a subclass can replace the
 * dialog, and an empty result means no file was chosen.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace IssuesPresentation
{
    public class DefaultSelectFileProvider : ISelectFileProvider
    {
        public virtual string SelectFile(string dialogTitle, string fileTypeName, List<string> allowedExtensions)
        {
            var addAllowAll = false;
            // With more than one pattern, a "*.*" entry is moved out of the named filter and
            // becomes a separate localized all-files choice; a lone "*.*" stays as the only
            // filter.
            if (allowedExtensions.Count > 1 && allowedExtensions.Contains("*.*"))
            {
                addAllowAll = true;
                allowedExtensions = allowedExtensions.Where(s => s != "*.*").ToList();
            }

            // Example: "Images" with *.png, *.jpg, *.* gives "Images
            // (*.png,*.jpg)|*.png;*.jpg|<all-files text>|*.*". Aggregate throws on an empty list,
            // so at least one pattern other than "*.*" must remain.
            var filter = fileTypeName + " (" + allowedExtensions.Aggregate((a, b) => a + "," + b) + ")|" +
                         allowedExtensions.Aggregate((a, b) => a + ";" + b) + (addAllowAll ? "|" + LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_All_Files + "|*.*" : string.Empty);

            var dlg = new OpenFileDialog
            {
                Filter = filter,
                Title = dialogTitle,
                Multiselect = false
            };

            var showDialog = dlg.ShowDialog();
            if (showDialog != null && showDialog.Value)
            {
                return dlg.FileNames[0];
            }
            return string.Empty;
        }

        public virtual List<string> SelectFiles(string dialogTitle, string fileTypeName, List<string> allowedExtensions)
        {

            var dlg = new OpenFileDialog
            {
                Filter = fileTypeName + " (" + allowedExtensions.Aggregate((a, b) => a + "," + b) + ")|" +
                         allowedExtensions.Aggregate((a, b) => a + ";" + b),
                Title = dialogTitle,
                Multiselect = true
            };

            var showDialog = dlg.ShowDialog();
            if (showDialog != null && showDialog.Value)
            {
                return dlg.FileNames.ToList();
            }
            return new List<string>();
        }
    }
}
