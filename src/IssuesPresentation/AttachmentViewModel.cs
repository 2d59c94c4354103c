/*
 * Wraps one issue attachment for the WPF views, exposing its name, caption, bound form property
 * and image, and offering a delete command. The image is fetched from the attachment the first
 * time it is read, under a lock, and ImageLoading and ImageLoadFail raise change notifications so
 * a view can show progress or a failure state. Deletion is passed to the owning IssueViewModel,
 * after a Yes/No confirmation unless it is silent.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using IssuesPresentation.Utils;
using IssuesProvider;
using static IssuesProvider.IrsClient;
using IssuesProvider.IrsModel;
using PropertyChangedEventHandler=System.ComponentModel.PropertyChangedEventHandler;

namespace IssuesPresentation
{
    public class AttachmentViewModel : PropertyObservable
    {
        /// <summary>
        /// Key looked up in the attachment instance's property map to find the form control the
        /// attachment is bound to.
        /// </summary>
        private const string BindingPropName = "Binding";
        private readonly Attachment _attachment;
        private readonly IssueViewModel _issueVm;
        private BitmapSource _image;
        private bool _imageLoading;
        private readonly object _imageSync = new object();

        public AttachmentViewModel(IssueViewModel issueVm, Attachment attachment, PropertyChangedEventHandler propChanged)
        {
            _attachment = attachment;
            _issueVm = issueVm;
            DeleteAttachmentCmd = new ObservableCommand(DeleteCmdCanExecute, DeleteCmdExecute, this, CommandIds.Delete);
            // Set before the caller's handler is attached below, so that handler misses this first
            // notification; the flag stays true until Image is first read.
            ImageLoading = true;
            if (propChanged != null)
            {   
                PropertyChanged += propChanged;
            }
        }

        public Attachment Attachment { get { return _attachment; } }

        public string FileName
        {
            get { return _attachment.Name; }
        }

        public string HeaderedCaption
        {
            get 
            {
                // Example: caption "Front" gives the localized caption label, a line break, then
                // "Front"; a null or empty caption gives an empty string, matching HasCaption
                // false.
                if (!String.IsNullOrEmpty(_attachment.Caption))
                    return LocalizedStrings.FileUploadVm_Caption_ + Environment.NewLine + _attachment.Caption;
                return String.Empty;
            }
        }

        public bool HasCaption
        {
            get { return !String.IsNullOrEmpty(_attachment.Caption); }
        }

        public bool ImageLoadFail { get; private set; }

        public BitmapSource Image 
        {
            get
            {
                lock (_imageSync)
                {
                    // A null result sets ImageLoadFail, which blocks later fetches; a loaded image
                    // is cached, so the attachment's Image is read at most once.
                    if (_image == null && !ImageLoadFail)
                    {
                        ImageLoading = true;
                        _image = _attachment.Image;
                        ImageLoading = false;
                        ImageLoadFail = _image == null;
                        OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ImageLoadFail));
                    }
                }
                return _image;
            }
        }

        public bool ImageLoading
        {
            get { return _imageLoading; }
            set
            {
                _imageLoading = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ImageLoading));
            }
        }

        public string Binding
        {
            get
            {
                // Null when the key is absent or maps to null; otherwise the value's string form.
                if (_attachment.Instance.properties.ContainsKey(BindingPropName) && _attachment.Instance.properties[BindingPropName] != null)
                    return _attachment.Instance.properties[BindingPropName].ToString();
                return null;
            }
        }

        public ObservableCommand DeleteAttachmentCmd { get; set; }

        /// <summary>
        /// With silently true the prompt is skipped; otherwise it gains a warning line about a
        /// bound upload control only when Binding is non-empty. Returns true only when the deletion
        /// was passed on.
        /// </summary>
        public bool Delete(bool silently)
        {
            if (silently || MsgProvider.MsgBox((String.IsNullOrEmpty(Binding)
                ? ""
                : LocalizedStrings.AttachmentViewModel_DeleteCmdExecute_There_can_be__Upload_Photo__control_on_the_form_which_is_bound + Environment.NewLine) +
                                           LocalizedStrings.AttachmentViewModel_DeleteCmdExecute_Do_you_really_want_to_remove_the_attachment_,
                                           LocalizedStrings.AttachmentViewModel_DeleteCmdExecute_Remove_Attachment,
                                           MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {   
                _issueVm.DeleteAttachment(_attachment);
                return true;
            }
            return false;
        }

        public bool DeleteCmdCanExecute(object parameter)
        {
            // The command is always enabled; the confirmation in Delete is the only gate.
            return true;            
        }

        public void DeleteCmdExecute(object parameter)
        {
            Delete(false);
        }
    }
}
