/*
 * View model for a modal comment dialog that holds its caption and button texts with English
 * defaults, the comment being entered, and whether OK may be pressed. Only a change of CommentText
 * raises a notification, and it is raised for IsOkEnabled, so a bound OK button is re-evaluated as
 * the user types.
 */
using IssuesPresentation.Utils;
using System.Windows;
using static IssuesProvider.IrsClient;
using System.ComponentModel;

namespace IssuesPresentation.Controls
{
    public class CommentDlgVM : PropertyObservable
    {
        private string _WndTitle = "Add Comment";
        public string WndTitle
        {
            get { return _WndTitle; }
            set { _WndTitle = value; }
        }
        private string _DescriptionLabel = "Description:";
        public string DescriptionLabel
        {
            get { return _DescriptionLabel; }
            set { _DescriptionLabel = value; }
        }
        private string _DescriptionText = string.Empty;
        public string DescriptionText
        {
            get { return _DescriptionText; }
            set { _DescriptionText = value; }
        }
        private string _CommentLabel = "Comment:";
        public string CommentLabel
        {
            get { return _CommentLabel; }
            set { _CommentLabel = value; }
        }
        private string _BtnOkText = "OK";
        public string BtnOkText
        {
            get { return _BtnOkText; }
            set { _BtnOkText = value; }
        }
        private string _BtnCancelText = "Cancel";
        public string BtnCancelText
        {
            get { return _BtnCancelText; }
            set { _BtnCancelText = value; }
        }

        /// <summary>
        /// Raises no notification, so IsOkEnabled reflects a new value only when it is next read,
        /// for example after the next CommentText change.
        /// </summary>
        public bool AllowEmptyComment { get; set; }

        private string _CommentText = string.Empty;
        public string CommentText
        {
            get { return _CommentText; }
            set
            {
                // Reassigning the same text raises nothing, which avoids redundant re-evaluation
                // of the OK button.
                if (value != _CommentText)
                {
                    _CommentText = value;
                    // Notifies IsOkEnabled, not CommentText, because the OK button's state is the
                    // value derived from the comment.
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsOkEnabled));
                }
            }
        }
        public bool IsOkEnabled 
        { 
            get 
            {
                // With AllowEmptyComment false, "" gives false and "x" gives true; with
                // AllowEmptyComment true the result is true whatever the text.
                return AllowEmptyComment || !string.IsNullOrEmpty(CommentText);
            } 
        }
    }
}
