/*
 * View model for an upload dialog that holds its caption and button texts, an optional comment,
 * and the chosen file path, from which the displayed file name and the upload-enabled flag are
 * derived. Setting FilePath notifies FilePath and both derived properties, because those two have
 * no storage of their own. In WebCommandHandler's attach_upload command the dialog's browse
 * handler fills FilePath and its finish handler reads FilePath and Comment.
 */
using IssuesPresentation.Utils;
using System.Windows;
using System.IO;
using static IssuesProvider.IrsClient;

namespace IssuesPresentation.Controls
{
    public class FileUploadVM : PropertyObservable
    {
        private string _WndTitle = "Upload";
        public string WndTitle
        {
            get { return _WndTitle; }
            set { _WndTitle = value; }
        }
        private string _FilePathLabel = "File to Upload:";
        public string FilePathLabel
        {
            get { return _FilePathLabel; }
            set { _FilePathLabel = value; }
        }
        private string _CommentLabel = "Comment:";
        public string CommentLabel
        {
            get { return _CommentLabel; }
            set { _CommentLabel = value; }
        }
        private string _BtnBrowseText = "Browse";
        public string BtnBrowseText
        {
            get { return _BtnBrowseText; }
            set { _BtnBrowseText = value; }
        }
        private string _BtnUploadText = "Upload";
        public string BtnUploadText
        {
            get { return _BtnUploadText; }
            set { _BtnUploadText = value; }
        }
        private string _BtnCancelText = "Cancel";
        public string BtnCancelText
        {
            get { return _BtnCancelText; }
            set { _BtnCancelText = value; }
        }
        private string _FilePath;

        /// <summary>
        /// Plain property with no notification; it is only read when the dialog finishes.
        /// </summary>
        public string Comment { get; set; }

        public string FilePath
        {
            get { return _FilePath; }
            set
            {
                // There is no equality check, so every assignment raises all three notifications
                // even when the path is unchanged.
                _FilePath = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => FilePath));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => FileName));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsUploadEnabled));
            }
        }
        public string FileName
        {
            get
            {
                // Path.GetFileName keeps only the last segment, so @"C:\docs\report.pdf" gives
                // "report.pdf", and a null path gives null.
                return Path.GetFileName(FilePath);
            }
        }
        public bool IsUploadEnabled {
            get 
            {
                // False until a path is chosen; a browse that is cancelled and yields null or ""
                // leaves the upload button disabled.
                return !string.IsNullOrEmpty(FilePath); 
            } 
        }
    }
}
