/*
 * Backs the issue edit window: it turns workflow transitions into list commands, keeps per-element
 * form values in sync with an issue instance, and handles the window's own events. A
 * LabeledControlVM gets a PropertyBinding from BindingMap by element id, then reads and writes one
 * entry of the issue instance's property dictionary by its short property name. SchemaTypesMap
 * gives a bound property's CLR type by its class-qualified name. IssueEditForm hands its web
 * control and audit-trail grid to the IssueFormVm, forwards web navigation to a WebCommandHandler,
 * and calls the page's "setRendererSize" script once loading is done. A LabeledControlVM needs its
 * DataContext set before its value is reverted or written back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using IssuesPresentation.Utils;
using IssuesProvider;
using IssuesProvider.IrsModel;

namespace IssuesPresentation.FormRender
{
    /// <summary>
    /// Item in the state transit drop down list
    /// </summary>
    public class WfStateListItem
    {
        /// <summary>
        /// Kept so the command can run the transition through the form view model.
        /// </summary>
        private IssueFormVm _issueFormVm;

        /// <summary>
        /// Initialize WF state list item
        /// </summary>
        /// <param name="issueFormVm"></param>
        /// <param name="stTrans"></param>
        public WfStateListItem(IssueFormVm issueFormVm, Transition stTrans)
        {
            // init transition button
            WfTransitItemCmd = new ObservableCommand(WfTransitItemCmdCanExecute, WfTransitItemCmdExecute, issueFormVm, CommandIds.TransitIssueState);
            _issueFormVm = issueFormVm;
            StTransition = stTrans;
            WfDisplayName = stTrans.SubmitDisplay;
            // Only the first end state is named, so End must hold at least one entry or the
            // constructor throws.
            WfTooltip = String.Format(LocalizedStrings.IssueFormVm_TransitToState_0, stTrans.End[0]);
        }

        /// <summary>
        /// Transition information
        /// </summary>
        public Transition StTransition { get; private set; }
        /// <summary>
        /// Text displayed for the given transition
        /// </summary>
        public string WfDisplayName { get; private set; }
        /// <summary>
        /// Transition tool tip
        /// </summary>
        public string WfTooltip { get; private set; }
        /// <summary>
        /// Command used for applying the WF state transition
        /// </summary>
        public ObservableCommand WfTransitItemCmd { get; private set; }

        /// <summary>
        /// Transit state command can execution test
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool WfTransitItemCmdCanExecute(object parameter)
        {
            // Every transition item is always enabled; there is no per-item check here.
            return true;
        }

        /// <summary>
        /// Transit state command execution delegate: performs transition via IssueFormVM
        /// </summary>
        /// <param name="parameter"></param>
        public void WfTransitItemCmdExecute(object parameter)
        {
            // WfTransitToState reports failure by returning false, and the message box then names
            // the first end state.
            if (!_issueFormVm.WfTransitToState(StTransition))
            {
                IssuesProvider.IrsClient.MsgProvider.MsgBox(String.Format(LocalizedStrings.IssueFormVm_FailedTransitToState_0,
                    StTransition.End[0]), LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Debug display
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Lets lists and the debugger show the transition's display text.
            return WfDisplayName;
        }
    }

    /// <summary>
    /// Labeled control view model.
    /// </summary>
    public class LabeledControlVM : PropertyObservable
    {
        /// <summary>
        /// The issue view model this element edits; RevertValueFromSource and UpdateValueSource
        /// dereference it whenever ValueBinding is set.
        /// </summary>
        private IssueViewModel _dataContext;
        private string _displayLabel;
        /// <summary>
        /// The edited value, which can differ from the instance until UpdateValueSource copies it
        /// back.
        /// </summary>
        private object _value;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="elementId"></param>
        public LabeledControlVM(string elementId)
        {
            ElementId = elementId;
        }

        /// <summary>
        /// Reference to the containing form issue view model
        /// </summary>
        public IssueViewModel DataContext
        {
            get { return _dataContext; }
            set
            {
                _dataContext = value;
                // Switching to another issue reloads the value from that issue and clears its
                // editing flag.
                RevertValueFromSource();
                // Notification is raised only when a raw list exists: the ListItems getter trims
                // ListItemsRaw and throws on null, and the "@userlist" case changes once
                // DataContext is present.
                if (!String.IsNullOrEmpty(ListItemsRaw))
                {
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ListItems));
                }
            }
        }

        /// <summary>
        /// Null when the element id has no mapping in BindingMap; such an element never reads from
        /// or writes to the instance.
        /// </summary>
        public PropertyBinding ValueBinding { get; set; }

        public string ElementId { get; private set; }

        public string Type { get; set; }

        public string DisplayLabel
        {
            get
            {
                if (ValueBinding != null)
                {
                    // Subject and Closed always get localized labels, so any label assigned
                    // through the setter is ignored for them.
                    if (ValueBinding.PropertyName == "Subject")
                    {
                        return LocalizedStrings.Subject_c;
                    }
                    else if (ValueBinding.PropertyName == "Closed")
                    {
                        return LocalizedStrings.Closed;
                    }
                }
                return _displayLabel;
            }
            set { _displayLabel = value; }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                // Every assignment marks the issue as having editing changes, even one that stores
                // the same value again.
                _value = value;
                if (DataContext != null)
                {
                    DataContext.HaveEditingChanges = true;
                }
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Value));
            }
        }

        public void RevertValueFromSource()
        {
            if (ValueBinding == null)
            {
                return;
            }
            // Writes the field rather than the Value setter, so loading does not mark an edit. A
            // property missing from the instance loads as null.
            _value = ValueBinding.GetValue(DataContext.Issue.Instance);
            // Also clears the flag for the whole issue view model, not just for this element.
            DataContext.HaveEditingChanges = false;
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Value));
        }

        public void UpdateValueSource()
        {
            // if NONEDITABLE and PROPERTY
            if (ValueBinding == null)
            {
                return;
            }

            // skip unchanged value
            if (Equals(ValueBinding.GetValue(DataContext.Issue.Instance), Value))
            {
                return;
            }

            // A write clears pending-edit state and marks the issue as modified before the
            // dictionary is updated.
            DataContext.HaveEditingChanges = false;
            DataContext.IsModified = true;
            ValueBinding.SetValue(DataContext.Issue.Instance, Value);
        }

        public string ListItemsRaw { get; set; }
        public List<string> ListItems
        {
            get
            {
                // The "@userlist" token expands to the project's user names, but only once
                // DataContext is set. Without it, the token runs through the parsing below and
                // yields the single item "@userlist".
                if (ListItemsRaw == "@userlist" && DataContext != null)
                {
                    return DataContext.Issue.Project.Users.Select(u => u.Name).ToList();
                }

                // Parses a bracketed, comma-separated list: "[\"Open\",\"Closed\"]" loses its
                // brackets, splits into "\"Open\"" and "\"Closed\"", and the quotes are then
                // trimmed to give Open and Closed.
                var valuesStr = ListItemsRaw.Trim('[', ']');
                // Items are not whitespace-trimmed: after a comma and space, " \"B\"" keeps its
                // leading space, so its leading quote stays. A comma inside a quoted value also
                // splits it.
                var list = valuesStr.Split(',').Select(itm => itm.Trim('"')).ToList();
                return list;
            }
        }
    }

    /// <summary>
    /// Binding map of form XML elements to object property values:
    /// maps element identity, e.g $"Issue.{Issue.Id.Name}" to Issues schema property identity, e.g Issue.Id
    /// </summary>
    public class BindingMap
    {
        /// <summary>
        /// Keys are form element ids and values are class-qualified property names such as
        /// "CivilIssue.DueDate"; the field is public and filled from outside.
        /// </summary>
        public Dictionary<string, string> ElementToProperty = new Dictionary<string, string>();

        /// <summary>
        /// Create a new element/property binding for a given form element
        /// </summary>
        /// <param name="elmId"></param>
        /// <returns></returns>
        public PropertyBinding CreateElementBinding(string elmId)
        {
            string propertyIdentity;
            if (ElementToProperty.TryGetValue(elmId, out propertyIdentity))
            {
                return new PropertyBinding(propertyIdentity);
            }
            // Unmapped element ids give null, which LabeledControlVM treats as an unbound element.
            return null;
        }
    }

    /// <summary>
    /// Provides get/set access to property values for the instance: encapsulates
    /// element id.
    /// </summary>
    public class PropertyBinding
    {
        private readonly string _classPropertyName;
        private readonly string _propertyName;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="classPropertyName">Class-based name of property: e.g: "CivilIssue.DueDate" </param>
        public PropertyBinding(string classPropertyName)
        {
            _classPropertyName = classPropertyName;
            // Keeps the text after the last dot, so "CivilIssue.DueDate" becomes "DueDate". A name
            // with no dot gives LastIndexOf -1 and is kept whole. CivilIssue and Issue properties
            // with the same short name therefore use the same dictionary key.
            _propertyName = _classPropertyName.Substring(_classPropertyName.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// Get bound value from the instance
        /// </summary>
        /// <param name="instance"></param>
        /// <returns></returns>
        public object GetValue(Instance instance)
        {
            object value;
            // TryGetValue leaves value null when the key is missing, so an absent property reads
            // as null.
            instance.properties.TryGetValue(_propertyName, out value);
            return value;
        }

        /// <summary>
        /// Set property value in the instance
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="value"></param>
        public void SetValue(Instance instance, object value)
        {
            // The indexer adds the key if it is missing and otherwise replaces the old value.
            instance.properties[_propertyName] = value;
        }

        public Type DataType
        {
            get
            {
                Type result;
                // Lookup uses the full class-qualified name: "Issue.DueDate" gives DateTime, and
                // any unlisted name such as "Issue.Subject" falls back to string.
                if (!SchemaTypesMap.PropNameToType.TryGetValue(_classPropertyName, out result))
                {
                    result = typeof (string);
                }
                return result;
            }
        }

        public string PropertyName
        {
            get { return _propertyName; }
        }
    }

    /// <summary>
    /// A static, publicly mutable lookup shared by every PropertyBinding through DataType.
    /// </summary>
    public class SchemaTypesMap
    {
        /// <summary>
        /// Map from class-based property name to schema (CLR) data type
        /// </summary>
        public static Dictionary<string, Type> PropNameToType = new Dictionary<string, Type>
                                                                    {
                                                                        { "CivilIssue.Deleted", typeof (bool) },
                                                                        { "CivilIssue.DateCreated", typeof (DateTime) },
                                                                        { "CivilIssue.DateModified", typeof (DateTime) },
                                                                        { "CivilIssue.Closed", typeof (bool) },
                                                                        { "CivilIssue.DueDate", typeof (DateTime) },
                                                                        { "CivilIssue.ResolvedDate", typeof (DateTime) },
                                                                        { "CivilIssue.ApprovedDate", typeof (DateTime) },
                                                                        { "CivilIssue.Date1", typeof (DateTime) },
                                                                        { "CivilIssue.Date2", typeof (DateTime) },
                                                                        { "CivilIssue.Date3", typeof (DateTime) },
                                                                        { "CivilIssue.Date4", typeof (DateTime) },
                                                                        { "CivilIssue.X", typeof (double) },
                                                                        { "CivilIssue.Y", typeof (double) },
                                                                        { "CivilIssue.Z", typeof (double) },
                                                                        { "Issue.Deleted", typeof (bool) },
                                                                        { "Issue.DateCreated", typeof (DateTime) },
                                                                        { "Issue.DateModified", typeof (DateTime) },
                                                                        { "Issue.Closed", typeof (bool) },
                                                                        { "Issue.DueDate", typeof (DateTime) },
                                                                        { "Issue.ResolvedDate", typeof (DateTime) },
                                                                        { "Issue.ApprovedDate", typeof (DateTime) },
                                                                        { "Issue.Date1", typeof (DateTime) },
                                                                        { "Issue.Date2", typeof (DateTime) },
                                                                        { "Issue.Date3", typeof (DateTime) },
                                                                        { "Issue.Date4", typeof (DateTime) },
                                                                        { "Issue.BBoxLowElement", typeof (Point3D) },
                                                                        { "Issue.BBoxHighElement", typeof (Point3D) }
                                                                    };
    }

    /// <summary>
    /// Interaction logic for IssueEditForm.xaml
    /// </summary>
    public partial class IssueEditForm
    {
        /// <summary>
        /// Turns URL data from web navigation, and calls from page script via WebControlInterop,
        /// into actions on the form view model.
        /// </summary>
        private WebCommandHandler _webHandler;
        /// <summary>
        /// Set by web_LoadCompleted; until then resize events do not call the page script.
        /// </summary>
        private bool _webLoadCompleted;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="formVm"></param>
        public IssueEditForm(IssueFormVm formVm)
        {
            var pwnd = IssuesProvider.IrsClient.MsgProvider.MainWindow;

            var windowHelper = new WindowInteropHelper(this);
            // The interop helper's Owner takes a native window handle; the main window becomes
            // this dialog's owner before it is shown.
            windowHelper.Owner = IssuesProvider.IrsClient.MsgProvider.MainWindow;

            new WindowLocationHolder(this, "IssueEdit", false);

            // Must come before the IssueFormVm setter and the ObjectForScripting assignment,
            // because web and auditTrailDataGrid are created here.
            InitializeComponent();
            IssueFormVm = formVm;
            _webHandler = new WebCommandHandler(formVm);
            web.ObjectForScripting = new WebControlInterop(_webHandler);
        }

        /// <summary>
        /// Get set method for issue form view model
        /// </summary>
        public IssueFormVm IssueFormVm
        {
            // Null whenever DataContext is not an IssueFormVm.
            get { return DataContext as IssueFormVm; }
            set
            {
                DataContext = value;
                // Hands the view model direct references to the grid and web control; assigning
                // null throws at this line.
                value._auditTrailGrid = auditTrailDataGrid;
                value._web = web;
            }
        }

        /// <summary>
        /// Double-clicking an attachment writes its image to a uniquely named PNG in the temp
        /// folder and opens it with Process.Start. Elements without an attachment model, images
        /// still loading and missing images are skipped.
        /// </summary>
        private void GroupBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var click = (Control)sender;
            var attachmentVm = click.DataContext as AttachmentViewModel;
            if (attachmentVm == null)
            {
                return;
            }
            if (attachmentVm.ImageLoading)
            {
                return;
            }
            if (attachmentVm.Image == null)
            {
                return;
            }

            // Any failure while writing or opening the file is swallowed, so the double-click just
            // does nothing.
            try
            {
                var imagePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".png");
                attachmentVm.Image.ToFile(imagePath);
                if (File.Exists(imagePath))
                {
                    Process.Start(imagePath);
                }
            }
            catch
            {
                // ignore
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape closes through Close, so Window_Closing still gets its chance to cancel.
                Close();
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // save only if notes field has been updated: prevents dialog from closing on persist errors
            if (IssueFormVm.IssueViewModel.CanSave)
            {
                IssueFormVm.Save(true);
            }
            // form doesn't have unsaved editing changes or last attempted save was successful or didn't need to be
            // save: ok to close form
            if (!IssueFormVm.IssueViewModel.CanSave)
            {
                // CanSave is read again after saving: a failed save leaves it true, so the dialog
                // stays open with the edits kept.
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (IssueFormVm.IssueViewModel != null && IssueFormVm.IssueViewModel.AttachmentsAdding)
            {
                // Closing while attachments are still being added asks for confirmation; any
                // answer other than Yes cancels the close.
                if(MessageBoxResult.Yes != IssuesProvider.IrsClient.MsgProvider.MsgBox(LocalizedStrings.IssueForm_WindowClosing_AttachingProcessIsStillInProgress,
                    LocalizedStrings.Warning, MessageBoxButton.YesNo, MessageBoxImage.Warning))
                {
                    e.Cancel = true;
                }
            }
        }

        private void auditTrailDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // apply sort picture
            ApplySortByColumn(e.Column);
        }

        /// <summary>
        /// Sorting is raised before the grid changes SortDirection, so the value read here is the
        /// previous one. Ascending therefore means the column is about to sort descending, and the
        /// arrow is turned 180 degrees; null or Descending leaves it at 0.
        /// </summary>
        private void ApplySortByColumn(DataGridColumn column)
        {
            // Columns with no sort member path do not sort, so the arrows are left as they are.
            if (string.IsNullOrEmpty(column.SortMemberPath))
            {
                return;
            }

            // search column headers
            var headers = VisualTreeUtils.GetVisualChildCollection<DataGridColumnHeader>(auditTrailDataGrid);
            if (headers == null)
            {
                return;
            }

            // Each header's first Path child acts as the sort arrow; only the sorted column's
            // arrow stays visible and all the others are collapsed.
            foreach (var head in headers)
            {
                // extract collapsed path
                var collHolder = VisualTreeUtils.GetChildOfType<System.Windows.Shapes.Path>(head);
                if (collHolder != null)
                {
                    var descending = column.SortDirection.HasValue && column.SortDirection.Value == ListSortDirection.Ascending;
                    collHolder.RenderTransform = new RotateTransform(descending ? 180 : 0);
                    collHolder.Visibility = Equals(head.Column, column) ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// When the toggle is checked, keyboard focus moves to the first TextBox found under the
        /// toggle's parent.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            var tb = sender as ToggleButton;
            if (tb == null)
            {
                return;
            }

            // Only a toggle that already has focus moves focus, so a toggle checked while
            // unfocused leaves focus where it is.
            if (!tb.IsFocused)
            {
                return;
            }

            // set keyboard focus on text box field
            var txt = VisualTreeUtils.GetChildOfType<TextBox>(tb.Parent);
            if (txt != null)
            {
                txt.Focus();
            }
        }

        private void web_Navigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            // Navigations with no Uri are allowed to proceed unchanged.
            if (null == e.Uri)
            {
                return;
            }
            // A URL the handler consumes is cancelled, so the browser never actually navigates to
            // it.
            if (_webHandler.ProcessUrlData(e.Uri.ToString()))
            {
                e.Cancel = true;
            }
        }

        private void web_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
        }

        private void web_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // The Renderer need to know the size of it's viewport.
            // I Wait for some amount of time for the browser to get a change to move the header row items into their final place.
            try
            {
                // Waits on a thread-pool task so the UI thread is not blocked; Join with a timeout
                // on the current thread simply pauses it for 500 ms.
                Task.Factory.StartNew(() =>
                    {
                        Thread.CurrentThread.Join(500);
                        // Control returns to the UI thread at Background priority, since the web
                        // control can only be scripted from its own dispatcher.
                        web.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                           new Action(() =>
                           {
                               try
                               {
                                   // Sizes are truncated to whole pixels: a width of 640.7 is sent
                                   // as "640px".
                                   web.InvokeScript("setRendererSize", ((uint)web.ActualWidth).ToString() + "px", ((uint)web.ActualHeight).ToString() + "px");
                               }
                               catch (Exception excpt)
                               {
                                   IssuesProvider.IrsClient.MsgProvider.LogMessage("(web_LoadCompleted) Failed to invoke 'setRendererSize' script", LogSeverity.Error, false, excpt);
                               }
                           }));
                    });
            }
            catch (Exception excpt)
            {
                // Only covers starting the task; script failures inside the delayed call are
                // logged by the inner handler.
                IssuesProvider.IrsClient.MsgProvider.LogMessage("(web_LoadCompleted) Failed to invoke 'setRendererSize' script", LogSeverity.Error, false, excpt);
            }

            // Set at once rather than after the delayed call, so resize events can call the script
            // before the first delayed resize has run.
            _webLoadCompleted = true;
        }

        private void web_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (_webLoadCompleted)
                {
                    // Resizing before load is skipped because the page script may not exist yet.
                    web.InvokeScript("setRendererSize", ((uint)web.ActualWidth).ToString() + "px", ((uint)web.ActualHeight).ToString() + "px");
                }
            }
            catch (Exception excpt)
            {
                IssuesProvider.IrsClient.MsgProvider.LogMessage("(web_SizeChanged) Failed to invoke 'setRendererSize' script", LogSeverity.Error, false, excpt);
            }
        }

        /// <summary>
        /// Limits datagrid attachment column to prevent horizontal scroll bars for narrow datagrid layout widths
        /// </summary>
        private void DataGrid_LayoutUpdated(object sender, EventArgs e)
        {
            // expand column to fill datagrid
            // https://stackoverflow.com/questions/1131314/wpf-datagrid-how-to-handle-extra-space

            // DataGrid columns must've already been added so we can iterate and add their widths
            // Get all of the data grid columns
            var columns = auditTrailDataGrid.Columns;
            // Get the width of your last column
            var lastCol = columns[columns.Count - 1];
            // Get the sum of each column's width
            var sum = columns.Sum(col => col.ActualWidth) - lastCol.ActualWidth;
            // Runs on every layout pass and makes the last column fill what the other columns
            // leave, minus 2 pixels. For example, a 600-pixel grid whose other columns total 450
            // gets a 148-pixel last column. The grid must have at least one column.
            lastCol.Width = new DataGridLength(auditTrailDataGrid.ActualWidth - sum - 2.0);
        }
    }
}
