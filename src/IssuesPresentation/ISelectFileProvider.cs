/*
 * Host-supplied file picker for one or several files, filtered by a type name and a list of
 * extensions.
 */
using System.Collections.Generic;

namespace IssuesPresentation
{
    /// <summary>
    /// Lets the user select files
    /// </summary>
    public interface ISelectFileProvider
    {
        string SelectFile(string dialogTitle, string fileTypeName, List<string> allowedExtensions);

        List<string> SelectFiles(string dialogTitle, string fileTypeName, List<string> allowedExtensions);
    }
}
