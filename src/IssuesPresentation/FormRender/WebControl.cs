/*
 * Connects the JavaScript of an HTML issue form with the C# issue form view model. Script calls
 * the COM-visible WebControlInterop either with encoded URLs, which WebCommandHandler turns into
 * instance edits and grid row additions or deletions, or with JSON commands, which are run
 * synchronously or on a background task. A command's result is kept under its requestId in a
 * concurrent dictionary that script reads later through GetCmdResult. WebCommandHandler applies
 * every request to IssueFormVm: it validates and stores changed instances, manages photo
 * attachments, opens images and upload dialogs, and reports static images.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Windows;
using System.Web.Script.Serialization;
using System.IO;

namespace IssuesPresentation.FormRender
{
    /// <summary>
    /// This class is responsible for communication channel implementation between form JavaScript and C# code
    /// There are two ways for communication:
    /// 1. Server to client, only via direct object access though public members
    /// 2. Client to server, available two public methods for URL and command execution
    /// </summary>
    [ComVisible(true)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public class WebControlInterop
    {
        /// <summary>
        /// The same handler serves both paths; for async commands its ProcessCmdData runs on a
        /// thread-pool thread.
        /// </summary>
        private WebCommandHandler _webHandler;
        /// <summary>
        /// Maps requestId to a finished result or to the in-progress token; an entry stays until
        /// the same requestId is sent again or the command yields no result.
        /// </summary>
        private ConcurrentDictionary<string, String> _cmdResults = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Returned by GetCmdResult while an async command is still running, telling script to poll
        /// again.
        /// </summary>
        public const string RequestResultInProgressToken = "...";

        public WebControlInterop(WebCommandHandler webHandler)
        {
            _webHandler = webHandler;
        }
        public void SendUrlToApp(string urlData)
        {
            // A null URL is ignored, and the bool from ProcessUrlData is discarded here.
            if (urlData == null)
                return;
            // ProcessUrlData decodes the data itself
            _webHandler.ProcessUrlData(urlData);
        }
        public void SendCmdToApp(string commandData)
        {
            Dictionary<String, String> cmdData;
            try
            {
                var serializer = new JavaScriptSerializer();
                // Raises the limit to 8 MiB (8,388,608 characters) so commands carrying base64
                // images, such as a zoom dataUrl, are accepted.
                serializer.MaxJsonLength = 1024 * 1024 * 8;
                // A null or malformed payload throws inside this try and is handled by the catch
                // below, which logs the exception and shows an error box.
                cmdData = serializer.Deserialize<Dictionary<String, String>>(commandData.ToString());
            }
            catch (Exception e)
            {
                IssuesProvider.IrsClient.MsgProvider.LogMessage("", IssuesProvider.LogSeverity.Error, false, e);
                IssuesProvider.IrsClient.MsgProvider.MsgBox(LocalizedStrings.WebControlDeserializeFail, LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Both "command" and "requestId" are required; without a requestId there is no key to
            // store a result under, so the command is dropped silently.
            if (!cmdData.ContainsKey("command"))
                return;
            if (cmdData.ContainsKey("command") && !cmdData.ContainsKey("requestId"))
                return;
            var requestId = cmdData["requestId"];
            String previous;
            // A repeated requestId is ignored while its earlier run is in progress; otherwise the
            // stale result is removed and the command runs again, e.g. resending request "7" after
            // it finished replaces its old result.
            if (_cmdResults.TryGetValue(requestId, out previous))
            {
                if (RequestResultInProgressToken == previous)
                    return;
                _cmdResults.TryRemove(requestId, out _);
            }
            // Only the presence of the "async" key matters, so even "async":"false" runs the
            // command in the background.
            if (cmdData.ContainsKey("async"))
            {
                // The token is stored before the task starts, so a poll during the run sees "..."
                // rather than null.
                _cmdResults[requestId] = RequestResultInProgressToken;
                Task.Factory.StartNew(() =>
                {
                    var result = _webHandler.ProcessCmdData(cmdData);

                    // A null or empty result removes the entry, so GetCmdResult then returns null,
                    // the same as for an unknown requestId.
                    if (!string.IsNullOrEmpty(result))
                    {
                        _cmdResults[requestId] = result;
                    }
                    else
                    {
                        _cmdResults.TryRemove(requestId, out _);
                    }
                });
            }
            else
            {
                // Runs on the calling thread, so the result is already stored when SendCmdToApp
                // returns to script.
                var result = _webHandler.ProcessCmdData(cmdData);
                if (!string.IsNullOrEmpty(result))
                {
                    _cmdResults[requestId] = result;
                }
                else
                {
                    _cmdResults.TryRemove(requestId, out _);
                }
            }
        }
        public string GetCmdResult(string requestId)
        {
            String result;
            // Reading does not remove the entry, so repeated polls return the same value.
            return _cmdResults.TryGetValue(requestId, out result) ? result : null;
        }
    }

    public class WebCommandHandler
    {
        /// <summary>
        /// Lower-case property names match the JSON keys JavaScriptSerializer binds to.
        /// </summary>
        private class PropValue
        {
            public string name { get; set; }
            public object value { get; set; }
        }
        /// <summary>
        /// Shape of the instance URL payload: a list of name/value changes plus the whole changed
        /// instance.
        /// </summary>
        private class ChangesInfo
        {
            public List<PropValue> changedData { get; set; }
            public IssuesProvider.Instance changedInstance { get; set; }
        }

        /// <summary>
        /// Prefixes are compared against a lower-cased URL, so they must be written in lower case;
        /// the rest of the URL is URL-encoded JSON.
        /// </summary>
        private const string instanceProtocol = @"instance:///?i=";
        private const string gridRowAddProtocol = @"gridrowadd:///?d=";
        private const string gridRowDeleteProtocol = @"gridrowdelete:///?d=";

        IssueFormVm _formVm;
        public WebCommandHandler(IssueFormVm formVm)
        {
            _formVm = formVm;
        }

        /// <summary>
        /// Returns true for the three protocol URLs and for any URL not ending in the form's own
        /// path, and false only for the form page itself.
        /// </summary>
        public bool ProcessUrlData(string urlData)
        {
            bool result = false; 
            // The lower-cased copy is used only for prefix tests; decoding uses the original so
            // JSON keys and values keep their case.
            var urlLwc = urlData.ToLower();
            if (urlLwc.StartsWith(instanceProtocol))
            {
                string jsonInst = System.Net.WebUtility.UrlDecode(urlData).Substring(instanceProtocol.Length);

                var serializer = new JavaScriptSerializer();
                var inst = serializer.Deserialize<ChangesInfo>(jsonInst);
                // &= keeps checking every item but lets a single failed type check reject the
                // whole change; the URL still counts as handled.
                bool validated = true;
                foreach (var item in inst.changedData)
                {
                    validated &= _formVm.IssueViewModel.Issue.ValidatePropValueType(item.name, item.value);
                }
                if (validated)
                {
                    _formVm.ChangedInstance = inst.changedInstance;
                }
                result = true;
            }
            else if (urlLwc.StartsWith(gridRowAddProtocol))
            {
                string jsonInst = System.Net.WebUtility.UrlDecode(urlData).Substring(gridRowAddProtocol.Length);

                var serializer = new JavaScriptSerializer();
                var gridRow = serializer.Deserialize<Dictionary<string, Object>>(jsonInst);
                // The grid row instance is built from the decoded properties with two empty
                // strings passed as its identifying arguments.
                _formVm.AddGridInstance(IssuesProvider.Instance.FromPropertiesWithId("", "", gridRow));

                result = true;
            }
            else if (urlLwc.StartsWith(gridRowDeleteProtocol))
            {
                string jsonInst = System.Net.WebUtility.UrlDecode(urlData).Substring(gridRowDeleteProtocol.Length);

                var serializer = new JavaScriptSerializer();
                var gridRow = serializer.Deserialize<Dictionary<string, Object>>(jsonInst);
                _formVm.RemoveGridInstance(IssuesProvider.Instance.FromPropertiesWithId("", "", gridRow));

                result = true;
            }
            else if (!urlLwc.EndsWith(_formVm.HtmlFormPath.ToLower()))
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Dispatches on the "command" value, which SendCmdToApp has already ensured exists; the
        /// returned string becomes the request's result and null means none.
        /// </summary>
        public string ProcessCmdData(Dictionary<String, String> cmdData)
        {
            if (cmdData["command"] == "photoDrop_getImage")
            {
                if (!cmdData.ContainsKey("binding"))
                    return null;
                if (_formVm.IssueViewModel.Attachments == null)
                    return null;

                // Returns the first attachment with this binding that has an image, as a BMP data
                // URL; with no match the method falls through to null.
                var binding = cmdData["binding"];
                foreach (AttachmentViewModel a in _formVm.IssueViewModel.Attachments)
                {
                    if (a.Binding == binding && a.Image != null)
                    {
                        return a.Image.ToBase64();
                    }
                }
            }
            else if (cmdData["command"] == "photoDrop_upload") //Upload photo
            {
                if (!cmdData.ContainsKey("binding"))
                    return null;
                // An unsaved issue cannot take attachments, so the user is warned and no result is
                // produced.
                if (_formVm.IssueViewModel.IsNew)
                {
                    IssuesProvider.IrsClient.MsgProvider.MsgBox(LocalizedStrings.NeedToSaveIssueToEdit, LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_Select_image_to_attach, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return null;
                }

                var binding = cmdData["binding"];
                // Reopens the picker after an unsupported file or a failed Attach, and ends only
                // when the user cancels or an attach succeeds.
                while (true)
                {
                    string filePath = _formVm.IssueViewModel.IssuesListViewModel.SelectFileProvider.SelectFile(LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_Select_image_to_attach, LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_Images__, ImageHelper.SupportedImgExt.ToList());
                    if (string.IsNullOrEmpty(filePath))
                        return null;
                    // The extension is lower-cased and prefixed with "*", so "photo.JPG" gives
                    // "*.jpg" and matches; a file with no extension gives "*" and is rejected.
                    if (!ImageHelper.SupportedImgExt.ToList().Contains("*" + Path.GetExtension(filePath).ToLower()))
                    {
                        IssuesProvider.IrsClient.MsgProvider.LogMessage("Selected unsupported image file", IssuesProvider.LogSeverity.Error, false, null);
                        IssuesProvider.IrsClient.MsgProvider.MsgBox(LocalizedStrings.UnsupportedFileTypeError, LocalizedStrings.FileUploadVm_Upload_Attachment, MessageBoxButton.OK, MessageBoxImage.Hand);
                        continue;
                    }

                    string error = null;
                    // On success the error text is returned as the result; when it is null the
                    // interop removes the request entry.
                    if (_formVm.Attach(filePath, false, out error, null, binding))
                        return error;
                }
            }
            else if (cmdData["command"] == "photoDrop_delete")
            {
                if (!cmdData.ContainsKey("binding"))
                    return null;
                if (_formVm.IssueViewModel.Attachments == null)
                    return null;

                var binding = cmdData["binding"];
                // Only the first attachment with the binding is deleted, then the loop stops; the
                // result is always null.
                foreach (AttachmentViewModel a in _formVm.IssueViewModel.Attachments)
                {
                    if (a.Binding == binding)
                    {
                        a.Delete(true);
                        IssuesProvider.IrsClient.MsgProvider.MsgBox(string.Format(LocalizedStrings.WebCommandHandler_PhotoDropDelete_Related_to_photo_0_attachment_was_also_removed, a.FileName),
                            LocalizedStrings.WebCommandHandler_PhotoDropDelete_Remove_Photo, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        break;
                    }
                }
            }
            else if (cmdData["command"] == "photoDrop_zoom")
            {
                if (!cmdData.ContainsKey("dataUrl"))
                    return null;
                // A unique temp name prevents collisions between zooms; the file is not deleted
                // here.
                string tmpImg = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
                // "data:image/png;base64,AAAA" splits into the prefix and "AAAA"; a value without
                // a comma makes base64Data[1] throw inside the try below.
                var base64Data = cmdData["dataUrl"].Split(',');
                try
                {
                    using (var image = ImageHelper.Base64ToImage(base64Data[1]))
                    using (var bitmap = new System.Drawing.Bitmap(image))
                    {
                        bitmap.Save(tmpImg, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    if (File.Exists(tmpImg))
                        Process.Start(tmpImg);
                }
                catch (Exception e)
                {
                    IssuesProvider.IrsClient.MsgProvider.LogMessage("", IssuesProvider.LogSeverity.Error, false, e);
                    IssuesProvider.IrsClient.MsgProvider.MsgBox(LocalizedStrings.WebControlFailObtainImage, LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return null;
                }
            }
            else if (cmdData["command"] == "attach_upload") //Upload file
            {
                // Same rule as photo upload: attachments need a saved issue.
                if (_formVm.IssueViewModel.IsNew)
                {
                    IssuesProvider.IrsClient.MsgProvider.MsgBox(LocalizedStrings.NeedToSaveIssueToEdit, LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_Select_document_to_attach, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return null;
                }

                var vm = new Controls.FileUploadVM
                {
                    WndTitle = LocalizedStrings.FileUploadVm_Upload_Attachment,
                    BtnUploadText = LocalizedStrings.FileUploadVm_Upload,
                    BtnCancelText = LocalizedStrings.Cancel,
                    FilePathLabel = LocalizedStrings.FileUploadVm_Attachment_file_,
                    CommentLabel = LocalizedStrings.FileUploadVm_Caption_,
                    BtnBrowseText = LocalizedStrings.FileUploadVm_Browse
                };

                // OnBrowse sets FilePath, whose setter notifies IsUploadEnabled so the dialog's
                // upload button follows the chosen file.
                var dlg = new Controls.FileUpload() { VM = vm };
                dlg.OnBrowse += () =>
                {
                    vm.FilePath = _formVm.IssueViewModel.IssuesListViewModel.SelectFileProvider.SelectFile(LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_Select_document_to_attach, LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_All_Files, new[] { "*.*" }.ToList());
                };

                dlg.OnFinish += () =>
                {
                    // With no path chosen, true is returned without attaching anything.
                    if (string.IsNullOrEmpty(vm.FilePath))
                        return true;
                    string error = null;
                    // Returns Attach's success flag to the dialog and passes the dialog comment as
                    // the attachment caption; the error text is discarded and the command's own
                    // result is null.
                    return _formVm.Attach(vm.FilePath, false, out error, vm.Comment, null);
                };

                dlg.ShowDialog();
            }
            else if (cmdData["command"] == "getImage")
            {
                if (!cmdData.ContainsKey("imageId"))
                    return null;
                // Echoes the imageId back when GetStaticImage succeeds, so script learns which
                // image is ready; otherwise the result is null.
                if (_formVm.GetStaticImage(cmdData["imageId"]))
                    return cmdData["imageId"];
            }
            return null;
        }
    }
}
