/*
 * Wraps one issue from the issues provider for a WPF list. It exposes the issue's property bag as
 * bindable properties, builds the row's context menu, and opens modal edit dialogs for editing,
 * comments, attachments and screen captures. The constructor starts background tasks that fetch
 * the form and workflow definitions, and every dialog or form view model blocks on their results
 * when it is built. Comments and attachments are fetched when first read and refreshed on
 * thread-pool tasks that raise change notifications when they finish. Saving creates a new issue
 * through the owning list's project, or pushes an existing one to the server, and then
 * re-announces the displayed properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IssuesPresentation.Controls;
using IssuesPresentation.FormRender;
using IssuesPresentation.Utils;
using IssuesProvider;
using static IssuesProvider.IrsClient;
using IssuesProvider.IrsModel;

namespace IssuesPresentation
{
    #region IssueViewModel

    /// <summary>
    /// Change events come from PropertyObservable.OnPropertyChanged, and PropertySupport extracts
    /// each property name from a lambda expression.
    /// </summary>
    public class IssueViewModel : PropertyObservable
    {
        /// <summary>
        /// Every property reads through this field. SaveChanges replaces it with the issue returned
        /// by CreateIssue once a new issue is saved.
        /// </summary>
        private Issue _issue;
        protected List<ContextMenuItem> _contextMenuItems;
        /// <summary>
        /// Reading Result blocks the calling thread until the load finishes. A failed load surfaces
        /// there as an AggregateException, which the command handlers below catch and report.
        /// </summary>
        private readonly Task<FormDefinition> _formDefinition;
        private readonly Task<Workflow> _workflowDefinition;
        /// <summary>
        /// The owning list supplies the image provider, the project, the current user's name and
        /// the reload command.
        /// </summary>
        private readonly IssuesListViewModel _issuesListVm;
        /// <summary>
        /// Created on first read of IssueFormVm and then kept. The dialogs opened by the commands
        /// each build their own instance instead.
        /// </summary>
        private IssueFormVm _issueFormVm;
        private bool _isNew;
        private bool _isModified;
        /// <summary>
        /// Together with _isNew, this flag decides CanSave.
        /// </summary>
        private bool _haveEditingChanges;
        private IssueIndicatorBase _indicator;

        /// <summary>
        /// A null value means the list is not loaded yet. The next read of Attachments builds it.
        /// </summary>
        private List<AttachmentViewModel> _attachments;
        private bool _attachmentsLoading;
        /// <summary>
        /// Guards building the cached attachment list and adding to or removing from it, which the
        /// background tasks below also do.
        /// </summary>
        private readonly object _attachmentsSync = new object();

        private bool _commentsLoading;
        /// <summary>
        /// Holds only the newest comment. _allComments holds every comment, newest first. For both
        /// fields, null means not loaded.
        /// </summary>
        private IEnumerable<Comment> _comments;
        private IEnumerable<Comment> _allComments;


        public IssueViewModel(Issue issue, IssuesListViewModel issuesListVm)
        {
            _issue = issue;
            _issuesListVm = issuesListVm;

            // Both reads run on the thread pool, so the constructor returns without waiting for
            // the server.
            _formDefinition = Task.Factory.StartNew(() => _issue.FormDefinition);
            _workflowDefinition = Task.Factory.StartNew(() => _issue.WorkflowDefinition);

            // Building the menu here means ContextMenuItems is set as soon as construction ends.
            // Because the method is virtual, a derived override runs here before the derived
            // constructor's body.
            UpdateContextMenu();
        }

        #region AccessProps

        public IssuesListViewModel IssuesListViewModel
        {
            get { return _issuesListVm; }
        }

        public List<ContextMenuItem> ContextMenuItems
        {
            get { return _contextMenuItems; }
        }

        #endregion

        #region CommandsStuff
        
        #region IssueViewModel's ContextMenu
        /// <summary>
        /// Rebuilds the whole menu list each time and announces it, so bound menus pick up the new
        /// instance. Each item passes this view model as its parameter.
        /// </summary>
        protected virtual void UpdateContextMenu()
        {
            _contextMenuItems = new List<ContextMenuItem>
            {
                new ContextMenuItem
                {
                    Name = LocalizedStrings.IssueViewModel_UpdateContextMenu_Open___,
                    Parameter = this,
                    ItemCommand =
                        new ObservableCommand(EditCmdCanExecute, EditCmdExecute, this,
                            CommandIds.Edit)
                },
                ContextMenuItem.Separator,
                new ContextMenuItem
                {
                    Name = LocalizedStrings.IssueViewModel_UpdateContextMenu_Show_Attachments___,
                    Parameter = this,
                    ItemCommand =
                        new ObservableCommand(AttachmentsCmdCanExecute, AttachmentsCmdExecute, this,
                            CommandIds.AddComment)
                },
                new ContextMenuItem
                {
                    Name = LocalizedStrings.IssueViewModel_UpdateContextMenu_Show_Comments___,
                    Parameter = this,
                    ItemCommand =
                        new ObservableCommand(CommentsCmdCanExecute, CommentsCmdExecute, this,
                            CommandIds.AddComment)
                },
                ContextMenuItem.Separator,
                new ContextMenuItem
                {
                    Name = LocalizedStrings.IssueViewModel_UpdateContextMenu_Fit_to_view,
                    Parameter = this,
                    ItemCommand =
                        new ObservableCommand(LocateCmdCanExecute, LocateCmdExecute, this,
                            CommandIds.LocateInApplication)
                }
            };
            // The capture item is added only when the list has an image provider. Its CanExecute
            // also checks CanProvideImage when the menu is used.
            if (_issuesListVm.ImageProvider != null)
            {
                _contextMenuItems.Add(new ContextMenuItem
                {
                    Name = LocalizedStrings.IssueViewModel_UpdateContextMenu_Capture_the_screen___,
                    Parameter = this,
                    ItemCommand =
                        new ObservableCommand(AddViewImageCmdCanExecute, AddViewImageCmdExecute, this,
                            CommandIds.CaptureAttachment)
                });
            }

            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ContextMenuItems));
        }
        #endregion

        #region EditCmd
        /// <summary>
        /// Opens the full edit dialog on its properties page. After the dialog closes, it decides
        /// whether the list needs a full reload or only a re-sort.
        /// </summary>
        public void EditIssue()
        {
            try
            {
                // Only an issue that already exists on the server is refreshed before editing. A
                // new one has nothing to reload.
                if (!IsNew)
                {
                    _issue.Reload();
                }
                // Blocks until both definition tasks finish. A failure lands in the catch below.
                var editdlg = new IssueFormVm(_formDefinition.Result, _workflowDefinition.Result)
                {
                    PropertiesSelected = true,
                    ImageProvider = _issuesListVm.ImageProvider,
                };
                var dlg = new IssueEditForm(editdlg);
                editdlg.IssueViewModel = this;
                // Closed and AssignedTo are captured before the modal dialog, because the dialog
                // can change the issue through this view model.
                var wasClosed = Closed;
                var wasAssignedTo = AssignedTo;
                dlg.ShowDialog();
                // A reassignment counts only when the current user is on one side of it. Moving
                // from another user to the current user counts. Moving between two other users
                // does not.
                var assignedToChanged = wasAssignedTo != AssignedTo && (wasAssignedTo == IssuesListViewModel.CurrentUserFullName || AssignedTo == IssuesListViewModel.CurrentUserFullName);
                // A change of closed state or a relevant reassignment triggers a full list reload.
                // Otherwise, saved edits only re-sort the rows already in the grid.
                if (wasClosed != Closed || assignedToChanged)
                {
                    IssuesListViewModel.ReloadCmdExecute(null);
                }
                else if (editdlg.HaveSavedChanges)
                {
                    this.IssuesListViewModel.DataGridCollection.RefreshSorting();
                }
            }
            catch (Exception e)
            {
                // Every failure, including a failed definition load, is logged first and then
                // shown to the user.
                MsgProvider.LogMessage("", LogSeverity.Error, false, e);
                MsgProvider.MsgBox(LocalizedStrings.FailedToEditIssue, LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void EditCmdExecute(object parameter)
        {
            EditIssue();
        }
        public bool EditCmdCanExecute(object parameter)
        {
            return true;
        }
        #endregion

        #region LocateCmd
        public void LocateCmdExecute(object parameter)
        {
        }

        public bool LocateCmdCanExecute(object parameter)
        {
            return true;
        }
        #endregion

        #region AddViewImageCmd
        /// <summary>
        /// Opens the dialog on its attachments page and starts a screen capture as soon as the
        /// window has loaded.
        /// </summary>
        public void AddViewImageCmdExecute(object parameter)
        {
            try
            {
                var editdlg = new IssueFormVm(_formDefinition.Result, _workflowDefinition.Result)
                {
                    AttachmentsSelected = true,
                    ImageProvider = _issuesListVm.ImageProvider
                };
                var dlg = new IssueEditForm(editdlg);
                editdlg.IssueViewModel = this;
                // Subscribes before ShowDialog, because ShowDialog does not return until the
                // window closes.
                dlg.Loaded += (s, e) => editdlg.CaptureAttachmentCmdExecute(null);
                dlg.ShowDialog();
            }
            catch (Exception e)
            {
                MsgProvider.LogMessage("", LogSeverity.Error, false, e);
                MsgProvider.MsgBox(LocalizedStrings.FailedToEditIssue, LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Requires both an image provider and its readiness to provide an image.
        /// </summary>
        public bool AddViewImageCmdCanExecute(object parameter)
        {
            return _issuesListVm.ImageProvider != null && _issuesListVm.ImageProvider.CanProvideImage;
        }
        #endregion

        #region DeleteCmd
        /// <summary>
        /// Deletes through the list's project, then reloads the whole list so the row disappears.
        /// </summary>
        public void DeleteCmdExecute(object parameter)
        {
            _issuesListVm.Project.DeleteIssue(_issue);
            _issuesListVm.ReloadCmdExecute(_issuesListVm);
        }

        public bool DeleteCmdCanExecute(object parameter)
        {
            return true;
        }
        #endregion DeleteCmd

        #region CommentsCmd
        public void CommentsCmdExecute(object parameter)
        {
            try
            {
                var editdlg = new IssueFormVm(_formDefinition.Result, _workflowDefinition.Result)
                {
                    CommentsSelected = true,
                    ImageProvider = _issuesListVm.ImageProvider
                };
                var dlg = new IssueEditForm(editdlg);
                editdlg.IssueViewModel = this;
                dlg.ShowDialog();
            }
            catch (Exception e)
            {
                MsgProvider.LogMessage("", LogSeverity.Error, false, e);
                MsgProvider.MsgBox(LocalizedStrings.FailedToEditIssue, LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public bool CommentsCmdCanExecute(object parameter)
        {
            return true;
        }
        #endregion CommentsCmd

        #region AttachmentsCmd

        public void AttachmentsCmdExecute(object parameter)
        {
            try
            {
                var editdlg = new IssueFormVm(_formDefinition.Result, _workflowDefinition.Result)
                {
                    AttachmentsSelected = true,
                    ImageProvider = _issuesListVm.ImageProvider
                };
                var dlg = new IssueEditForm(editdlg);
                editdlg.IssueViewModel = this;
                dlg.ShowDialog();
            }
            catch (Exception e)
            {
                MsgProvider.LogMessage("", LogSeverity.Error, false, e);
                MsgProvider.MsgBox(LocalizedStrings.FailedToEditIssue, LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public bool AttachmentsCmdCanExecute(object parameter)
        {
            // Closed is nullable, so the command is enabled both for open issues and for issues
            // whose closed state is unknown (null).
            return Closed != true;
        }
        #endregion AttachmentsCmd
        #endregion CommandsStuff
       
        #region Data/behaviour
        /// <summary>
        /// Later reads return the same instance. Every instance is tied to this view model and
        /// shares the list's image provider.
        /// </summary>
        public IssueFormVm IssueFormVm
        {
            get
            {
                if (_issueFormVm == null)
                {
                    _issueFormVm = new IssueFormVm(_formDefinition.Result, _workflowDefinition.Result)
                    {
                        IssueViewModel = this,
                        ImageProvider = _issuesListVm.ImageProvider,
                    };
                }
                return _issueFormVm;
            }
        }

        /// <summary>
        /// The setter also announces CanSave, which depends on this value. Setting the current
        /// value raises nothing.
        /// </summary>
        public bool IsNew
        {
            get { return _isNew; }
            set
            {
                if (_isNew == value) return;
                _isNew = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsNew));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => CanSave));
            }
        }

        public bool IsModified
        {
            get { return _isModified; }
            set
            {
                // Skips the notification when nothing changes. The property setters below set this
                // to true on every write.
                if (_isModified == value) return;
                _isModified = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsModified));
            }
        }

        public bool HaveEditingChanges
        {
            get { return _haveEditingChanges; }
            // The setter also announces CanSave.
            set
            {
                if (_haveEditingChanges == value) return;
                _haveEditingChanges = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => HaveEditingChanges));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => CanSave));
            }
        }

        /// <summary>
        /// A new issue can be saved even without edits. An existing issue needs editing changes
        /// first.
        /// </summary>
        public bool CanSave
        {
            get { return HaveEditingChanges || IsNew; }
        }
        #endregion Data/behaviour

        #region Properties

        public string ID
        {
            // Indexes the key directly, unlike the TryGetValue readers below. A value that is not
            // a string reads as null.
            get { return _issue.Instance.properties["_IdNumber"] as string; }
        }

        public string Subject
        {
            get { return _issue.Subject; }
            // Writes straight into the issue and also announces SubjectUI, which is derived from
            // the same value.
            set
            {
                _issue.Subject = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Subject));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SubjectUI));
                IsModified = true;
            }
        }

        /// <summary>
        /// Shows placeholder text when the subject is null or empty, so the list never displays a
        /// blank subject.
        /// </summary>
        public string SubjectUI
        {
            get {
                if (!string.IsNullOrEmpty(_issue.Subject))
                    return _issue.Subject;
                else
                    return LocalizedStrings.SubjectEmpty;
            }
        }
     
        public string Status
        {
            get
            {
                if (_issue.Instance.properties.ContainsKey("Status"))
                    return _issue.Instance.properties["Status"].ToString();
                return String.Empty;
            }
            set
            {
                // A null value is stored as an empty string, so the getter's ToString call never
                // sees a null stored by this setter.
                _issue.Instance.properties["Status"] = value != null ? value : string.Empty;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Status));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Closed));
                IsModified = true;
            }
        }

        public bool? Closed
        {
            get
            {
                // Returns null when the key is missing or holds anything other than a bool. For
                // example, the string "True" reads as null.
                if (_issue.Instance.properties.ContainsKey("Closed") && _issue.Instance.properties["Closed"] is bool)
                    return (bool)_issue.Instance.properties["Closed"];
                return null;
            }
            set
            {
                // A null value is stored as an explicit null entry rather than removing the key.
                if (!value.HasValue)
                    _issue.Instance.properties["Closed"] = null;
                else
                    _issue.Instance.properties["Closed"] = value.Value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Closed));
                IsModified = true;
            }
        }
        
        public bool Deleted
        {
            get
            {
                // The value is compared as text. A stored bool true gives "True" and reads as
                // deleted, while the string "true" in lower case reads as not deleted.
                return _issue.Instance.properties["Deleted"].ToString() == "True";
            }
            set
            {
                _issue.Instance.properties["Deleted"] = (value) ? "True" : "False";
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Deleted));
                IsModified = true;
            }
        }
       
        /// <summary>
        /// Builds a display label for the model. When _ElementId is recognised by
        /// ModelIssueIndicator, the label is the indicator's file name, optionally followed by the
        /// container display in parentheses. Otherwise the label is the raw _ContainerId.
        /// </summary>
        public string Model
        {
            get
            {
                if (_issue.Instance.properties.ContainsKey("_ElementId"))
                {
                    if (ModelIssueIndicator.Is(_issue.Instance.properties["_ElementId"] as string))
                    {
                        // Reading this getter also replaces the cached _indicator.
                        _indicator = new ModelIssueIndicator(_issue.Instance.properties["_ElementId"] as string);
                        String path = _indicator.FileName;
                        Uri uri;
                        // An absolute URI is reduced to its path before taking the file name. For
                        // example, a URI whose path ends in /models/plan.dat yields plan.dat, and
                        // a value that is not a URI goes straight to GetFileName.
                        if (Uri.TryCreate(path, UriKind.Absolute, out uri))
                            path = uri.AbsolutePath;
                        path = Path.GetFileName(path);
                        if (_issue.Instance.properties.ContainsKey("_BackContainerUrlDisplay"))
                        {
                            // With a _BackContainerUrlDisplay of X, plan.dat becomes "plan.dat
                            // (X)".
                            path = path + $" ({_issue.Instance.properties["_BackContainerUrlDisplay"]})";
                        }
                        return path;
                    }
                }
                object val;
                // Gives null when the key is missing or the value is not a string.
                _issue.Instance.properties.TryGetValue("_ContainerId", out val);
                return val as string;
            }
        }
      
        public string AssignedTo
        {
            get
            {
                object val;
                _issue.Instance.properties.TryGetValue("AssignedTo", out val);
                // AssignedTo, CreatedBy and Priority all read this way, giving null for a missing
                // or non-string value.
                return val as string;
            }
        }

        public string CreatedBy
        {
            get
            {
                object val;
                _issue.Instance.properties.TryGetValue("_CreatedBy", out val);
                return val as string;
            }
        }

        public DateTime DateCreated
        {
            get
            {
                // DateTime.Parse uses the current culture and throws FormatException on text it
                // cannot parse. The same holds for DateModified.
                return DateTime.Parse(_issue.Instance.properties["_CreatedDate"].ToString());
            }
        }

        public DateTime DateModified
        {
            get
            {
                return DateTime.Parse(_issue.Instance.properties["_ModifiedDate"].ToString());
            }
        }

        public string Priority
        {
            get
            {
                object val;
                _issue.Instance.properties.TryGetValue("Priority", out val);
                return val as string;
            }
        }

        public Issue Issue
        {
            get { return _issue; }
        }

        /// <summary>
        /// Returns null for a new issue. On first read, it builds the list synchronously on the
        /// calling thread, inside the lock, from the issue's attachments.
        /// </summary>
        public List<AttachmentViewModel> Attachments
        {
            get
            {
                if (IsNew)
                    return null;

                lock (_attachmentsSync)
                {
                    if (_attachments == null)
                    {
                        // Each AttachmentViewModel reports its ImageLoading changes through
                        // AttachmentPropertyChanged, which recomputes this flag. With no
                        // attachments nothing would report, so the flag is cleared here.
                        AttachmentsLoading = true;
                        _attachments = _issue.Attachments.Select(a =>
                            new AttachmentViewModel(this, a, AttachmentPropertyChanged)).ToList();
                        if (_attachments.Count == 0) AttachmentsLoading = false;
                    }
                }
                return _attachments;
            }
        }
        private void AttachmentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only ImageLoading changes affect the aggregate flag. Other attachment property
            // changes are ignored.
            if (e.PropertyName == "ImageLoading")
            {
                UpdateAttachmentsLoading();
            }
        }
        internal void UpdateAttachmentsLoading()
        {
            // True while at least one attachment is still loading its image. An empty list gives
            // false.
            AttachmentsLoading = _attachments.Any(att => att.ImageLoading);
        }
        public bool AttachmentsLoading
        {
            get { return _attachmentsLoading; }
            // Unlike IsNew, this setter announces a change on every write, even when the value is
            // unchanged.
            set
            {
                _attachmentsLoading = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => AttachmentsLoading));
            }
        }

        /// <summary>
        /// Set to true for the duration of the background upload in AddAttachment.
        /// </summary>
        public bool AttachmentsAdding { get; private set; }
       
        public bool CommentsLoading
        {
            get { return _commentsLoading; }
            // While this is true, Comments and AllComments return null.
            set
            {
                _commentsLoading = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => CommentsLoading));
            }
        }

        /// <summary>
        /// Loads the comments on the thread pool and sorts them by DateModified, newest first. For
        /// example, comments modified at 09:00, 10:00 and 11:00 give AllComments in the order
        /// 11:00, 10:00, 09:00, and Comments holds only 11:00. Both results are deferred LINQ
        /// queries, so the sort runs when a binding enumerates them.
        /// </summary>
        private void ReloadComments()
        {
            Task.Factory.StartNew(
                () =>
                {
                    CommentsLoading = true;
                    try
                    {
                        _allComments = _issue.Comments.OrderBy(c => c.DateModified).Reverse();
                        _comments = _allComments.Take(1);
                        CommentsLoading = false;
                        // The notifications are raised from the worker thread, which prompts
                        // bindings to read the getters again now that loading is cleared.
                        OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Comments));
                        OnPropertyChanged(PropertySupport.ExtractPropertyName(() => AllComments));
                    }
                    catch (Exception e)
                    {
                        // the comments are asked for again the next time they are read
                        CommentsLoading = false;
                        MsgProvider.LogMessage("Failed to load the comments", LogSeverity.Error, false, e);
                    }
                });
        }

        /// <summary>
        /// The first read starts a load and returns null. When the load finishes, the change
        /// notification makes bindings read again and receive the newest comment.
        /// </summary>
        public IEnumerable<Comment> Comments
        {
            get
            {
                if (CommentsLoading || IsNew)
                    return null;
                if (_comments == null)
                {
                    // Set before the task starts, so another read in the meantime returns null
                    // instead of starting a second load.
                    CommentsLoading = true;
                    ReloadComments();
                }
                return _comments;
            }
        }
        public IEnumerable<Comment> AllComments
        {
            get
            {
                if (CommentsLoading || IsNew)
                    return null;
                // Starts a load when the full list is missing. The getter returns null until the
                // task announces AllComments.
                if (_allComments == null)
                {
                    ReloadComments();
                }
                return _allComments;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Posts the comment on the thread pool. A thrown exception and a false result both end in
        /// a message box. The comments are reloaded either way, which also clears CommentsLoading.
        /// </summary>
        public void AddComment(string comment)
        {
            Task.Factory.StartNew(() =>
                {
                    CommentsLoading = true;
                    var added = false;
                    try
                    {
                        added = _issue.AddComment(comment);
                    }
                    catch (Exception e)
                    {
                        MsgProvider.LogMessage(LocalizedStrings.IssueViewModel_AddComment_Failed_to_add_the_comment, LogSeverity.Error, false, e);
                    }
                    if (!added)
                    {
                        // The message box is shown on the UI thread by invoking through the
                        // application's Dispatcher, because this code runs on a worker thread.
                        _issuesListVm.CurrentApp.Dispatcher.Invoke(() =>
                            MsgProvider.MsgBox(LocalizedStrings.IssueViewModel_AddComment_Failed_to_add_the_comment, LocalizedStrings.IssueFormVm_AddComment, MessageBoxButton.OK, MessageBoxImage.Hand));
                    }
                    ReloadComments();
                });
        }
        /// <summary>
        /// Uploads the attachment on the thread pool. On success, it wraps the returned attachment
        /// and appends it to the cached list under the lock.
        /// </summary>
        public void AddAttachment(string name, string caption, byte[] attach, string binding)
        {
            Task.Factory.StartNew(() =>
                {
                    Attachment av = null;
                    try
                    {
                        AttachmentsAdding = true;
                        AttachmentsLoading = true;
                        av = _issue.AddAttachment(name, caption, attach, binding);
                    }
                    catch (Exception e)
                    {
                        // Both logging and the message box run on the UI thread through the
                        // Dispatcher.
                        _issuesListVm.CurrentApp.Dispatcher.Invoke(() =>
                        {
                            MsgProvider.LogMessage(LocalizedStrings.IssueViewModel_AddAttachment_Failed_to_create_attachment, LogSeverity.Error, false, e);
                            MsgProvider.MsgBox(LocalizedStrings.IssueViewModel_AddAttachment_Failed_to_create_attachment, LocalizedStrings.FileUploadVm_Upload_Attachment, MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                    }
                    finally
                    {
                        // av stays null when the upload threw an exception, so this branch tells
                        // success from failure.
                        if (av != null)
                        {
                            lock (_attachmentsSync)
                                _attachments.Add(new AttachmentViewModel(this, av, AttachmentPropertyChanged));
                            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Attachments));
                            // The flag is recomputed instead of cleared, because the new
                            // attachment may still be loading its image.
                            UpdateAttachmentsLoading();
                        }
                        else
                            AttachmentsLoading = false;
                        AttachmentsAdding = false;
                    }
                });
        }

        public void AddAttachment(string name, string caption, byte[] attach)
        {
            // Passes a null binding to the full overload.
            AddAttachment(name, caption, attach, null);
        }

        /// <summary>
        /// Drops the cache so the next read of Attachments rebuilds it from the issue. The
        /// notification prompts bindings to make that read.
        /// </summary>
        public void ScheduleReloadAttachments()
        {
            _attachments = null;
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Attachments));
        }

        /// <summary>
        /// Removes the attachment on the server first. The cached list changes only when the server
        /// reports success.
        /// </summary>
        public void DeleteAttachment(Attachment attach)
        {
            Task.Factory.StartNew(() =>
                {
                    try
                    {
                        AttachmentsLoading = true;
                        if (_issue.RemoveAttachment(attach))
                        {
                            lock (_attachmentsSync)
                                _attachments.RemoveAll((AttachmentViewModel AVM) => AVM.Attachment == attach);
                            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Attachments));
                        }
                    }
                    catch (Exception e)
                    {
                        MsgProvider.LogMessage(LocalizedStrings.IssueViewModel_DeleteAttachment_Failed_to_delete_the_attachment,
                            LogSeverity.Error, true, e);
                    }
                    finally
                    {
                        // Cleared in every case, unlike AddAttachment, which recomputes the flag
                        // from the remaining images.
                        AttachmentsLoading = false;
                    }
                });
        }

        /// <summary>
        /// Performs a workflow transition. It applies the transition's property assignments, asks
        /// for a comment when the transition's Note setting calls for one, moves the issue to the
        /// first End state and pushes the issue to the server. It returns false when the user
        /// cancels the comment dialog or the server update fails.
        /// </summary>
        public bool WorkflowTransit(Transition stTrans)
        {
            if (_workflowDefinition == null) return false;
            foreach (var pas in stTrans.PropAssigns)
            {
                _issue.Instance.properties[pas.Key] = pas.Value;
            }

            // Only Note values ordered above Optional open the dialog. An empty comment is allowed
            // unless Note is Required.
            if (stTrans.Note > TransitionNotesEnum.Optional)
            {
                var vm = new CommentDlgVM
                {
                    AllowEmptyComment = stTrans.Note != TransitionNotesEnum.Required,
                    BtnOkText = LocalizedStrings.OK,
                    BtnCancelText = LocalizedStrings.Cancel,
                    WndTitle = LocalizedStrings.IssueFormVm_AddComment,
                    CommentLabel = LocalizedStrings.IssueFormVm_Comment + ":",
                    DescriptionLabel = LocalizedStrings.IssueFormVm_Transition + ":",
                    DescriptionText = stTrans.Start + " > " + stTrans.End[0],
                };
                var dlg = new CommentDlg { VM = vm };
                var dlgres = dlg.ShowDialog();
                // ShowDialog returns bool?, so only an explicit false counts as a cancel. A null
                // result carries on with the transition.
                if (false == dlgres)
                    return false;

                _issue.AddWorkflowComment(vm.CommentText, stTrans);
            }
            _issue.SetState(stTrans.End[0]);
            var updated = _issue.UpdateServerCopy();
            if (updated)
            {
                // After a successful update the issue is reloaded from the server. Comments are
                // reloaded only when a workflow comment was added.
                _issue.Reload();

                if (stTrans.Note > TransitionNotesEnum.Optional)
                {
                    ReloadComments();
                }
            }

            return updated;
        }

        /// <summary>
        /// A new issue is created through the project, and the returned issue replaces the local
        /// one. An existing issue is pushed with UpdateServerCopy. On failure, the method returns
        /// false with all flags unchanged.
        /// </summary>
        public bool SaveChanges()
        {
            if (IsNew)
            {
                var issue = this.IssuesListViewModel.Project.CreateIssue(_issue);
                if (issue == null)
                    return false;
                _issue = issue;
            }
            else
            {
                if (!_issue.UpdateServerCopy())
                    return false;
            }
            // Clearing IsNew and HaveEditingChanges also announces CanSave through their setters.
            IsNew = false;
            IsModified = false;
            HaveEditingChanges = false;
            // Re-announces each displayed property so bindings re-read values that the created or
            // updated issue now carries.
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Priority));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => DateModified));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => DateCreated));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => CreatedBy));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Model));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Deleted));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Closed));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Subject));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SubjectUI));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ID));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => AssignedTo));
            // With IsNew now false, the Attachments and comment getters stop returning null, so
            // these notifications lead them to load.
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Attachments));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => AllComments));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Comments));
            return true;
        }
        #endregion Methods
    }

    #endregion
}
