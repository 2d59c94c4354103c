/*
 * Drives the edit form for one issue. It reads a form definition XML into property editors and a
 * map from element ids to property paths, keeps the issue's workflow transitions current, and
 * renders the form page into a web browser control. Setting IssueViewModel ties everything to an
 * issue: it hooks the model's change events, recomputes transitions, binds the editors once the
 * background build finishes, loads grid rows, starts the audit trail, recreates the commands and
 * navigates the browser. Edits from the page arrive through ChangedInstance, UpdateInstance merges
 * them into the issue's instance, and Save checks required fields before saving through the issue
 * model. Attachment commands read a file or a captured image, optionally pass it through the image
 * editor, and add it under a name that does not clash with existing attachments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Xml;
using IssuesPresentation.Controls;
using IssuesPresentation.Utils;
using IssuesProvider;
using static IssuesProvider.IrsClient;
using IssuesProvider.IrsModel;
using MessageBox = System.Windows.MessageBox;
using static IssuesPresentation.Utils.PropertySupport;

namespace IssuesPresentation.FormRender
{
    public class IssueFormVm : PropertyObservable
    {
        private readonly FormDefinition _formDef;
        private readonly Workflow _wfDef;
        private readonly ObservableCollection<LabeledControlVM> _propertyWithValues = new ObservableCollection<LabeledControlVM>();
        private BindingMap _bindingsMap;
        /// <summary>
        /// Maps each binding path to its display label. BuildBindingMap fills it, and the audit
        /// trail receives it in the IssueViewModel setter.
        /// </summary>
        private Dictionary<string, string> _propNames;
        /// <summary>
        /// Maps each binding path to the text of its Type node. It is filled alongside _propNames
        /// and also goes to the audit trail.
        /// </summary>
        private Dictionary<string, string> _propTypes;
        private readonly ObservableCollection<WfStateListItem> _otherTransitions = new ObservableCollection<WfStateListItem>();
        /// <summary>
        /// Holds one lock object per image id, so GetStaticImage runs lookups for the same id one
        /// at a time while different ids go ahead separately.
        /// </summary>
        private Dictionary<string, object> _imageSync = new Dictionary<string, object>();
        /// <summary>
        /// Caches the path FormBuilder returned for each image id. Only non-empty paths are stored
        /// here.
        /// </summary>
        private Dictionary<string, string> _imagePaths = new Dictionary<string, string>();
        internal System.Windows.Controls.DataGrid _auditTrailGrid;
        /// <summary>
        /// Hosts the rendered form page. WebNavigate does nothing while this is null, and
        /// UpdateInstance calls scripts on it.
        /// </summary>
        internal System.Windows.Controls.WebBrowser _web;
        /// <summary>
        /// Holds the latest instance of the issue's own class pushed from the page. UpdateInstance
        /// merges it into the issue.
        /// </summary>
        private Instance _changedInstance;
        /// <summary>
        /// Background task that runs BuildBindingMap and then BuildControls. The IssueViewModel
        /// setter continues on it so the editors exist before they are bound.
        /// </summary>
        private readonly Task _initEditors;
        /// <summary>
        /// The first transition that leaves the current status, or null when there is none. The
        /// default transition command and its button text read it.
        /// </summary>
        private Transition _defaultTransition;
        private IssueViewModel _issueViewModel;
        /// <summary>
        /// Keeps a single delegate instance so the IssueViewModel setter can unsubscribe the exact
        /// handler it subscribed.
        /// </summary>
        private PropertyChangedEventHandler _modelPropertyChanged;
        private string _commentToAdd;

        /// <summary>
        /// An instance of the issue's own class replaces the pending changed instance whole. Any
        /// other class is treated as a grid row: each incoming property is copied onto the
        /// GridInstances row with the same id, and an unknown id is ignored. In every case the
        /// issue is marked as having editing changes. IssueClassName is only set in the
        /// IssueViewModel setter, so it must run first.
        /// </summary>
        public Instance ChangedInstance
        {
            set
            {
                if (value.className == IssueClassName)
                {
                    _changedInstance = value;
                }
                else
                {
                    var gridInstance = GridInstances.FirstOrDefault(i => i.instanceId == value.instanceId);
                    if (gridInstance != null)
                    {
                        foreach (KeyValuePair<string, object> pv in value.properties)
                        {
                            gridInstance.properties[pv.Key] = pv.Value;
                        }
                    }
                }
                if (IssueViewModel != null)
                {
                    IssueViewModel.HaveEditingChanges = true;
                }
            }
            get
            {
                return _changedInstance;
            }
        }

        private String IssueClassName { set; get; }

        public List<Instance> GridInstances { get; set; }

        /// <summary>
        /// Adds a row that holds only its id, plus the class and schema read from the source's
        /// properties. The source must carry "class" and "schema" keys, or the indexer throws.
        /// Because the row already has one property, "id", UpdateFromGrid adds it to the issue's
        /// grid list on the next UpdateInstance.
        /// </summary>
        public void AddGridInstance(Instance instance)
        {
            GridInstances.Add(new Instance
            {
                instanceId = instance.instanceId,
                className = instance.properties["class"].ToString(),
                schemaName = instance.properties["schema"].ToString(),
                properties = new Dictionary<string, object>
                {
                    {"id", instance.instanceId}
                }
            });
        }

        /// <summary>
        /// Removes the row whose id matches, and does nothing for an unknown id. The save and
        /// revert commands are re-evaluated on the application dispatcher, and the next
        /// UpdateFromGrid drops the row from the issue's grid list.
        /// </summary>
        public void RemoveGridInstance(Instance instance)
        {
            var o = GridInstances.FirstOrDefault(i => i.instanceId == instance.instanceId);
            if (o != null)
            {
                GridInstances.RemoveAt(GridInstances.IndexOf(o));
                if (IssueViewModel != null)
                {
                    IssueViewModel.IssuesListViewModel.CurrentApp.Dispatcher.Invoke(() =>
                    {
                        SaveCmd.RaiseCanExecuteChanged();
                        RevertCmd.RaiseCanExecuteChanged();
                    });
                }

            }
        }

        #region Command Properties

        public ImageProvider ImageProvider { get; set; }

        public ObservableCommand SaveCmd { get; set; }

        public ObservableCommand RevertCmd { get; set; }

        public ObservableCommand AddCommentCmd { get; set; }

        public ObservableCommand AddAttachmentCmd { get; set; }

        public ObservableCommand CaptureAttachmentCmd { get; set; }

        public ObservableCommand ReloadAttachmentsCmd { get; set; }

        public ObservableCommand WfTransitCmd { get; set; }

        #endregion

        #region Propeties

        public ObservableCollection<LabeledControlVM> PropertyWithValues
        {
            get
            {
                return _propertyWithValues;
            }
        }

        #endregion

        #region WorkflowSupport

        /// <summary>
        /// Workflow controls appear only for an issue that has been saved once. When a workflow
        /// exists, IssueViewModel must be set before this is read.
        /// </summary>
        public bool HasWorkflowDefined
        {
            get { return _wfDef != null && !IssueViewModel.IsNew; }
        }

        public string DefaultTransition
        {
            get
            {
                if (_defaultTransition != null)
                {
                    return _defaultTransition.ToString();
                }
                return String.Empty;
            }
        }

        public string DefaultTransitionTooltip
        {
            get
            {
                if (_defaultTransition != null)
                {
                    // The tooltip names only the first end state of the default transition.
                    return string.Format(LocalizedStrings.IssueFormVm_TransitToState_0, _defaultTransition.End[0]);
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Adds a right margin of 10 only when other transitions exist besides the default one.
        /// </summary>
        public Thickness DefTransitBtnMargin
        {
            get
            {
                if (HasOtherTransitions)
                {
                    return new Thickness(0, 0, 10, 0);
                }
                return new Thickness(0, 0, 0, 0);
            }
        }

        public ObservableCollection<WfStateListItem> OtherTransitions
        {
            get
            {
                return _otherTransitions;
            }
        }

        /// <summary>
        /// Pending edits must be saved first. The user is asked, and the method returns false
        /// without a transit if they decline or the save fails. After a successful transit it
        /// reloads the editors from the issue, refreshes the audit trail, recomputes the
        /// transitions for the new status and renders the page again.
        /// </summary>
        public bool WfTransitToState(Transition stTrans)
        {
            if (IssueViewModel.CanSave)
            {
                var res = MsgProvider.MsgBox(LocalizedStrings.IssueFormVm_unsaved_changes_issue_saved_before_state_transition,
                    LocalizedStrings.IssueFormVm_Workflow, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (MessageBoxResult.Yes != res || !Save(false))
                    return false;
            }
            if (!IssueViewModel.WorkflowTransit(stTrans))
                return false;
            PropertyEditors.ForEach(pe => pe.RevertValueFromSource());
            AuditTrailVm.UpdateAuditTrail();
            UpdateStatusTransitions();
            WebNavigate();
            return true;
        }

        /// <summary>
        /// Rebuilds the default transition and the list of other transitions from the issue's
        /// status. An empty status is first given an initial one. Property change events are raised
        /// so the workflow buttons refresh.
        /// </summary>
        private void UpdateStatusTransitions()
        {
            if (_wfDef == null)
                return;
            _defaultTransition = null;
            // Empties the collection one item at a time. Each RemoveAt raises its own Remove
            // notification, where Clear would raise a single Reset.
            var count = _otherTransitions.Count;
            for (int i = 0; i < count; i++)
            {
                _otherTransitions.RemoveAt(0);
            }
            // With no issue loaded, the transitions stay empty and only the notifications are
            // raised.
            if (_issueViewModel == null || _issueViewModel.Issue == null)
            {
                OnPropertyChanged(ExtractPropertyName(() => DefaultTransition));
                OnPropertyChanged(ExtractPropertyName(() => DefaultTransitionTooltip));
                OnPropertyChanged(ExtractPropertyName(() => OtherTransitions));
                OnPropertyChanged(ExtractPropertyName(() => HasWorkflowDefined));
                OnPropertyChanged(ExtractPropertyName(() => HasOtherTransitions));
                OnPropertyChanged(ExtractPropertyName(() => DefTransitBtnMargin));
                return;
            }
            // An empty status takes the uninitialized state's name when that state exists and has
            // a name, otherwise the first start state. If an uninitialized state exists with an
            // empty name, the status stays empty and the start states are not used.
            if (string.IsNullOrEmpty(_issueViewModel.Status))
            {
                if (_wfDef.UninitializedState != null)
                {
                    if (!string.IsNullOrEmpty(_wfDef.UninitializedState.Name))
                    {
                        _issueViewModel.Status = _wfDef.UninitializedState.Name;
                    }
                }
                else if (_wfDef.StartStates.Any())
                {
                    _issueViewModel.Status = _wfDef.StartStates[0];
                }
            }
            _wfDef.States.Select(s => s.Name).ToList();
            // Picks transitions that start at the current status, or that start at any start state
            // while the status is still empty. Example: with status "Open" and transitions
            // Open→Fixed, Open→Closed and New→Open, the first two are picked.
            var wfTransitionsList =
                _wfDef.Transitions.Where(
                    t =>
                        string.IsNullOrEmpty(_issueViewModel.Status)
                            ? _wfDef.StartStates.Contains(t.Start)
                            : t.Start == _issueViewModel.Status).ToList();
            // When nothing leaves the status, the workflow's start transitions are offered
            // instead.
            if (!wfTransitionsList.Any())
            {
                wfTransitionsList = _wfDef.StartTransitions;
                if (!wfTransitionsList.Any())
                    return;
            }
            // The first matching transition becomes the default, and the rest fill
            // OtherTransitions in order. In the example above, Open→Fixed is the default and
            // Open→Closed is the only other transition.
            _defaultTransition = wfTransitionsList[0];
            wfTransitionsList.Remove(_defaultTransition);
            foreach (var transition in wfTransitionsList)
            {
                _otherTransitions.Add(new WfStateListItem(this, transition));
            }
            OnPropertyChanged(ExtractPropertyName(() => DefaultTransition));
            OnPropertyChanged(ExtractPropertyName(() => DefaultTransitionTooltip));
            OnPropertyChanged(ExtractPropertyName(() => OtherTransitions));
            OnPropertyChanged(ExtractPropertyName(() => HasWorkflowDefined));
            OnPropertyChanged(ExtractPropertyName(() => HasOtherTransitions));
            OnPropertyChanged(ExtractPropertyName(() => DefTransitBtnMargin));
        }

        public bool HasDefTransition
        {
            get
            {
                return HasWorkflowDefined && _defaultTransition != null;
            }
        }

        public bool HasOtherTransitions
        {
            get
            {
                return HasWorkflowDefined && _otherTransitions.Any();
            }
        }

        #endregion

        public string HtmlFormPath { get; private set; }

        public IssueViewModel IssueViewModel
        {
            get
            {
                return _issueViewModel;
            }
            set
            {
                // Setting the same model again does nothing, so the subscription and the rebinding
                // below happen once per model.
                if (_issueViewModel == value)
                    return;
                if (_issueViewModel != null)
                {
                    _issueViewModel.PropertyChanged -= _modelPropertyChanged;
                }
                _issueViewModel = value;
                if (_issueViewModel != null)
                {
                    _issueViewModel.PropertyChanged += _modelPropertyChanged;
                }
                // Runs after the field is assigned so it reads the new issue's status.
                UpdateStatusTransitions();
                // The continuation runs after the editors are built, possibly on a pool thread.
                // The editors are rebound there, and the observable collection is updated on the
                // dispatcher.
                this._initEditors.ContinueWith(delegate
                {
                    PropertyEditors.ForEach(pe =>pe.DataContext = value);
                    IssueViewModel.IssuesListViewModel.CurrentApp.Dispatcher.Invoke(() =>
                    {
                        _propertyWithValues.Clear();
                        // Only editors whose value is a non-empty string are listed in
                        // PropertyWithValues.
                        foreach (var pe in PropertyEditors.ToList().Where((pe => (pe != null && !string.IsNullOrEmpty(pe.Value as string)))))
                        {
                            _propertyWithValues.Add(pe);
                        }
                    });
                });
                GridInstances = value.Issue.GetGridItems();
                // The audit trail gets the property labels and types built from the form, plus the
                // class name of every grid row.
                AuditTrailVm.Init(_issueViewModel,
                    _auditTrailGrid,
                    _propNames,
                    _propTypes,
                    GridInstances.Select(Grid => Grid.className).ToList());
                // The commands are created again so each one is tied to the new issue model.
                CreateCommands();
                // Must be set before page edits arrive, because ChangedInstance compares incoming
                // class names with it.
                IssueClassName = value.Issue.Instance.className;
                WebNavigate();
                // The commands and what the form reads through the issue changed with it
                OnPropertyChanged(string.Empty);
            }
        }

       /// <summary>
       /// Builds the HTML page for the issue and navigates the browser to it. hasState tells the
       /// builder whether the current status names a state of the workflow. Backslashes in the
       /// returned path become forward slashes before navigation, and the result is kept in
       /// HtmlFormPath.
       /// </summary>
       private void WebNavigate()
       {
           if (_issueViewModel != null && _web != null)
           {
               var hasState = _wfDef != null && _wfDef.States.FirstOrDefault(s => s.Name.Equals(_issueViewModel.Status)) != null;
               var selectedClass =
                   _issueViewModel.IssuesListViewModel.SelectedClass == null
                       ? null
                       : _issueViewModel.IssuesListViewModel.SelectedClass.Object;
               HtmlFormPath = _issueViewModel.IssuesListViewModel.FormBuilder.BuildFormPage(_formDef, _issueViewModel.Issue, selectedClass, hasState).Replace('\\', '/');
               _web.Navigate(HtmlFormPath);
           }
       }

        #region Events

        /// <summary>
        /// Only a change of CanSave matters here. The save and revert commands re-query CanExecute
        /// on the application dispatcher.
        /// </summary>
        private void issueViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == ExtractPropertyName(() => IssueViewModel.CanSave) && IssueViewModel != null)
            {
                IssueViewModel.IssuesListViewModel.CurrentApp.Dispatcher.Invoke(() =>
                {
                    SaveCmd.RaiseCanExecuteChanged();
                    RevertCmd.RaiseCanExecuteChanged();
                });
            }
        }


        #endregion

        #region Comments

        /// <summary>
        /// The setter re-evaluates AddCommentCmd because its CanExecute depends on this text being
        /// non-empty. The command exists only after an issue model has been set.
        /// </summary>
        public string CommentToAdd
        {
            get
            {
                return _commentToAdd;
            }
            set
            {
                _commentToAdd = value;
                OnPropertyChanged(ExtractPropertyName(() => CommentToAdd));
                AddCommentCmd.RaiseCanExecuteChanged();
            }
        }

        #endregion

        /// <summary>
        /// Returns true when a path for the image id is cached or FormBuilder supplies a non-empty
        /// one. That path is cached, so later calls skip the lookup. A false result caches nothing,
        /// so the next call asks again.
        /// </summary>
        public bool GetStaticImage(string imageId)
        {
            if (!_imageSync.ContainsKey(imageId))
            {
                _imageSync[imageId] = new Object();
            }
            lock (_imageSync[imageId])
            {
                if (_imagePaths.ContainsKey(imageId))
                    return true;
                var path = _issueViewModel.IssuesListViewModel.FormBuilder.GetImagePath(imageId);
                if (String.IsNullOrEmpty(path))
                    return false;
                _imagePaths[imageId] = path;
            }
            return true;
        }

        /// <summary>
        /// Invokes the page's "blur" script before reading changes. If the script call throws, the
        /// error is logged and the merge still goes ahead.
        /// </summary>
        public void UpdateInstance()
        {
            try
            {
                _web.InvokeScript("blur");
            }
            catch (Exception ex)
            {
                MsgProvider.LogMessage(@"Failed to invoke 'blur' script", LogSeverity.Error, exp: ex);
            }

            if (_changedInstance != null)
            {
                foreach (KeyValuePair<string, object> pv in _changedInstance.properties)
                {
                    // The creation date is never copied back from the page.
                    if (pv.Key == "_CreatedDate")
                    {
                        continue;
                    }

                    if (pv.Key == "_ModifiedDate")
                    {
                        // The modified date is always replaced with the current local time in
                        // round-trip "o" format, whatever the page sent.
                        IssueViewModel.Issue.Instance.properties[pv.Key] = DateTime.Now.ToString(@"o");
                    }
                    else
                    {
                        // For a new issue, null or empty values are skipped so they add no keys to
                        // the instance.
                        if (IssueViewModel.IsNew && (pv.Value == null || string.Empty == pv.Value as string))
                        {
                            continue;
                        }
                        IssueViewModel.Issue.Instance.properties[pv.Key] = pv.Value;
                    }
                }
            }

            // The grid's rows change apart from the issue's own fields
            var gridName = IssueViewModel.Issue.GridItemsClass;
            // With no grid class on the issue, the class of the first grid row is used. With
            // neither, the grid step is skipped.
            if (string.IsNullOrEmpty(gridName) && GridInstances.Any())
            {
                gridName = GridInstances.FirstOrDefault().className;
            }
            if (!string.IsNullOrEmpty(gridName))
            {
                ArrayList gridItems = null;
                // The issue's existing grid list is reused when it is an ArrayList. Otherwise a
                // new list is started and stored under the grid name.
                if (IssueViewModel.Issue.Instance.properties.ContainsKey(gridName))
                {
                    gridItems = IssueViewModel.Issue.Instance.properties[gridName] as ArrayList;
                }
                if (null == gridItems)
                {
                    gridItems = new ArrayList();
                }
                UpdateFromGrid(gridItems, GridInstances);
                IssueViewModel.Issue.Instance.properties[gridName] = gridItems;
            }
        }

        /// <summary>
        /// First drops every row of the issue's grid list whose "id" matches no row instance,
        /// compared case-insensitively. ToList snapshots the rows to drop before any removal. Then,
        /// for each grid instance, it finds the row with the same id, or appends a new row when the
        /// instance has properties. It copies a property when the row already has that key or the
        /// value is non-null and not an empty string. Example: row {"id":"7","qty":"3"} with
        /// instance {"id":"7","qty":"","note":""} ends as {"id":"7","qty":""}.
        /// </summary>
        private void UpdateFromGrid(ArrayList origGrid, List<Instance> rowInstances)
        {
            // rows removed in the form leave the grid
            foreach (var removed in origGrid.Cast<Dictionary<string, object>>()
                .Where(gRow => !rowInstances.Any(gridRow => String.Equals(gridRow.instanceId, gRow["id"].ToString(), StringComparison.OrdinalIgnoreCase))).ToList())
            {
                origGrid.Remove(removed);
            }
            foreach (var gridRow in GridInstances)
            {
                Dictionary<string, object> origRow = null;
                foreach (Dictionary<string, object> gRow in origGrid)
                {
                    if (String.Equals(gridRow.instanceId, gRow["id"].ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        origRow = gRow;
                        break;
                    }
                }
                // An instance with no properties and no matching row adds nothing; the copy loop
                // below then has nothing to iterate.
                if (origRow == null && gridRow.properties.Count > 0)
                {
                    origRow = new Dictionary<string, object>();
                    origGrid.Add(origRow);
                }
                // The copy is skipped when the instance's dictionary is the row itself.
                if (origRow != gridRow.properties)
                {
                    foreach (var kvHold in gridRow.properties)
                    {
                        if (origRow.ContainsKey(kvHold.Key) || kvHold.Value != null && !string.IsNullOrEmpty(kvHold.Value.ToString()))
                            origRow[kvHold.Key] = kvHold.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Finds every IsRequired node whose text is "true" among the panel children, then looks up
        /// the property bound to the sibling ElementId. It fails on the first bound property that
        /// is missing, null or renders as an empty string. Elements with no binding are not
        /// checked. Save calls it after UpdateInstance, so it checks the merged values.
        /// </summary>
        private bool ValidateRequiredProps()
        {
            var manager = new XmlNamespaceManager(_formDef.DefinitionXml.NameTable);
            var requiredProps = _formDef.DefinitionXml.SelectNodes("/root/Form/Controls/item/Panel/Children/item/*/IsRequired[text()='true']", manager);
            foreach (var o in requiredProps)
            {
                var elIdItem = ((XmlNode)o).ParentNode.SelectSingleNode("./ElementId");
                if (elIdItem != null)
                {
                    var elementId = elIdItem.InnerText;
                    if (_bindingsMap.ElementToProperty.ContainsKey(elementId))
                    {
                        var propName = _bindingsMap.ElementToProperty[elementId];
                        if (!_issueViewModel.Issue.Instance.properties.ContainsKey(propName)
                            || _issueViewModel.Issue.Instance.properties[propName] == null
                            || string.Empty == _issueViewModel.Issue.Instance.properties[propName].ToString())
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The DataBinding entries supply the label and type for each path, with the first entry
        /// winning on duplicates, and record element-to-path links. A second pass over every
        /// LabeledControl adds labels only for paths not yet named, with one trailing colon
        /// removed.
        /// </summary>
        private void BuildBindingMap()
        {
            _bindingsMap = new BindingMap();
            _propNames = new Dictionary<string, string>();
            _propTypes = new Dictionary<string, string>();
            var bindingsNodes = _formDef.DefinitionXml.SelectNodes("/root/Form/DataBindings/item/DataBinding", new XmlNamespaceManager(_formDef.DefinitionXml.NameTable));
            if (bindingsNodes == null)
            {
                return;
            }
            var manager = new XmlNamespaceManager(_formDef.DefinitionXml.NameTable);
            foreach (XmlElement el in bindingsNodes)
            {
                if (el == null)
                {
                    continue;
                }
                var path = el.SelectSingleNode("Binding", manager).InnerText;
                var elementId = el.SelectSingleNode("ElementId", manager).InnerText;
                var dl = el.SelectSingleNode("DisplayLabel", manager);
                if (dl != null)
                {
                    if (!_propNames.ContainsKey(path))
                        _propNames.Add(path, dl.InnerText);
                }
                var dt = el.SelectSingleNode("Type", manager);
                if (dt != null)
                {
                    if (!_propTypes.ContainsKey(path))
                        _propTypes.Add(path, dt.InnerText);
                }

                _bindingsMap.ElementToProperty.Add(elementId, path);
            }
            var labeledControlItems = _formDef.DefinitionXml.SelectNodes(@"//item/LabeledControl", manager);
            foreach (XmlElement item in labeledControlItems)
            {
                if (item != null)
                {
                    var binding = item.SelectSingleNode("Binding", manager).InnerText;
                    var displayLabel = item.SelectSingleNode("DisplayLabel", manager);
                    if (displayLabel != null)
                    {
                        if (!_propNames.ContainsKey(binding))
                        {
                            var label = displayLabel.InnerText;
                            // Example: "Priority:" becomes "Priority". "Due date : " trims to "Due
                            // date :", which ends with a colon, so the label becomes "Due date "
                            // with its inner space kept.
                            label = label.TrimEnd().EndsWith(":") ? label.Substring(0, label.LastIndexOf(':')) : label;
                            _propNames.Add(binding, label);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates one editor per LabeledControl in the panel. Each takes its element id, its label
        /// without a trailing colon, the name of the first child element of Control as its type,
        /// and a value binding from the map. It must run after BuildBindingMap because it reads
        /// _bindingsMap.
        /// </summary>
        private void BuildControls()
        {
            PropertyEditors = new List<LabeledControlVM>();
            var controlNodes = _formDef.DefinitionXml.SelectNodes("/root/Form/Controls/item/Panel/Children/item/LabeledControl", new XmlNamespaceManager(_formDef.DefinitionXml.NameTable));
            if (controlNodes == null)
            {
                return;
            }
            var manager = new XmlNamespaceManager(_formDef.DefinitionXml.NameTable);
            foreach (XmlElement el in controlNodes)
            {
                if (el == null)
                {
                    continue;
                }
                var elementId = el.SelectSingleNode("ElementId", manager).InnerText;
                var label = el.SelectSingleNode("Label/Label/DisplayLabel", manager).InnerText;
                var controlType = el.SelectSingleNode("Control", manager).ChildNodes[0].Name;
                var ed = new LabeledControlVM(elementId)
                {
                    DisplayLabel = label.TrimEnd().EndsWith(":") ? label.Substring(0, label.LastIndexOf(':')) : label,
                    Type = controlType,
                    ValueBinding = _bindingsMap.CreateElementBinding(elementId)
                };
                // The ListItems text is passed to the editor unparsed.
                var listItemsNode = el.SelectSingleNode("Control/ListItems", manager);
                if (listItemsNode != null)
                {
                    ed.ListItemsRaw = listItemsNode.InnerText;
                }
                PropertyEditors.Add(ed);
            }
            OnPropertyChanged(ExtractPropertyName(() => PropertyEditors));
            OnPropertyChanged(ExtractPropertyName(() => PropertyWithValues));
        }

        public List<LabeledControlVM> PropertyEditors { get; set; }

        /// <summary>
        /// Pairs each command's can-execute and execute methods with the current issue model and a
        /// command id.
        /// </summary>
        private void CreateCommands()
        {
            this.SaveCmd = new ObservableCommand(SaveCmdCanExecute, SaveCmdExecute, IssueViewModel, CommandIds.Save);
            this.RevertCmd = new ObservableCommand(RevertCmdCanExecute, RevertCmdExecute, IssueViewModel, CommandIds.Reload);
            this.AddCommentCmd = new ObservableCommand(AddCommentCmdCanExecute, AddCommentCmdExecute, IssueViewModel, CommandIds.AddComment);
            this.AddAttachmentCmd = new ObservableCommand(AddAttachmentCmdCanExecute, AddAttachmentCmdExecute, IssueViewModel, CommandIds.AddAttachment);
            this.CaptureAttachmentCmd = new ObservableCommand(CaptureAttachmentCmdCanExecute, CaptureAttachmentCmdExecute, IssueViewModel, CommandIds.CaptureAttachment);
            this.ReloadAttachmentsCmd = new ObservableCommand(ReloadAttachmentsCmdCanExecute, ReloadAttachmentsCmdExecute, IssueViewModel, CommandIds.ReloadAttachments);
            this.WfTransitCmd = new ObservableCommand(WfTransitCmdCanExecute, WfTransitCmdExecute, IssueViewModel, CommandIds.TransitIssueState);
        }

        /// <summary>
        /// The form XML is parsed on a background task, so PropertyEditors may still be null when
        /// the constructor returns.
        /// </summary>
        public IssueFormVm(FormDefinition formDef, Workflow wfDef)
        {
            this._formDef = formDef;
            this._wfDef = wfDef;
            _modelPropertyChanged = issueViewModel_PropertyChanged;
            this._initEditors = Task.Factory.StartNew(() =>
            {
                this.BuildBindingMap();
                this.BuildControls();
            });
            HaveSavedChanges = false;
            AuditTrailVm = new AuditTrailVm();
        }

        public AuditTrailVm AuditTrailVm { get; set; }

        #region SaveCommand

        /// <summary>
        /// Pushes every editor's value into the issue, merges page changes, and stops with a
        /// message and false if a required field is empty; nothing is saved then. On success the
        /// editors reload from the issue. A successful save with isClosing returns at once. A
        /// failed save shows a message, still refreshes the commands and views, and returns false.
        /// </summary>
        public bool Save(bool isClosing)
        {
            // if isClosing save without questions and return true
            PropertyEditors.ForEach(pe => pe.UpdateValueSource());
            UpdateInstance();
            if (!ValidateRequiredProps())
            {
                MsgProvider.MsgBox(
                    LocalizedStrings.IssueFormVm_SaveCmdExecute_Not_all_required_fields_are_filled_out_,
                    LocalizedStrings.IssueFormVm_SaveCmdExecute_Save_Issue, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            bool isNew = IssueViewModel.IsNew;
            var res = IssueViewModel.SaveChanges();
            // The flag stays true once any save in this form has succeeded.
            HaveSavedChanges |= res;
            if (res)
                PropertyEditors.ForEach(pe => pe.RevertValueFromSource());
            if (!res)
            {
                MsgProvider.MsgBox(
                    LocalizedStrings.IssueFormVm_SaveCmdExecute_Failed_to_save_the_changes,
                    LocalizedStrings.IssueFormVm_SaveCmdExecute_Save_Issue, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else if (isClosing)
                return true;
            SaveCmd.RaiseCanExecuteChanged();
            RevertCmd.RaiseCanExecuteChanged();
            AddCommentCmd.RaiseCanExecuteChanged();
            CaptureAttachmentCmd.RaiseCanExecuteChanged();
            ReloadAttachmentsCmd.RaiseCanExecuteChanged();
            OnPropertyChanged(ExtractPropertyName(() => CanEditComments));
            OnPropertyChanged(ExtractPropertyName(() => CanEditAttachments));
            OnPropertyChanged(ExtractPropertyName(() => NotSaved));
            this.AuditTrailVm.UpdateAuditTrail();
            // After the first save of a new issue the workflow applies, since HasWorkflowDefined
            // depends on IsNew, so the transitions are rebuilt and the page rendered again.
            if (_wfDef != null & isNew)
            {
                UpdateStatusTransitions();
                WebNavigate();
            }
            return res;
        }

        public void SaveCmdExecute(object parameter)
        {
            Save(false);
        }

        public bool CanEditComments
        {
            get { return !IssueViewModel.IsNew; }
        }

        public bool CanEditAttachments
        {
            get { return !IssueViewModel.IsNew; }
        }

        public bool HaveSavedChanges { get; private set; }

        public bool NotSaved
        {
            get { return IssueViewModel.IsNew; }
        }

        public bool ReloadAttachmentsCmdCanExecute(object parameter)
        {
            return this.IssueViewModel != null && !IssueViewModel.IsNew;
        }

        public void ReloadAttachmentsCmdExecute(object parameter)
        {
            this.IssueViewModel.ScheduleReloadAttachments();
        }

        public bool SaveCmdCanExecute(object parameter)
        {
            return this.IssueViewModel != null && this.IssueViewModel.CanSave;
        }

        #endregion

        #region RevertCommand

        public void RevertCmdExecute(object parameter)
        {
        }

        /// <summary>
        /// Enabled only for an issue that has been saved and has pending edits.
        /// </summary>
        public bool RevertCmdCanExecute(object parameter)
        {
            return this.IssueViewModel != null && this.IssueViewModel.HaveEditingChanges && !this.IssueViewModel.IsNew;
        }

        #endregion

        #region AttachmentsCommands

        /// <summary>
        /// Checks again before adding. Clearing the text afterwards disables the command through
        /// the CommentToAdd setter.
        /// </summary>
        public void AddCommentCmdExecute(object parameter)
        {
            if (AddCommentCmdCanExecute(parameter))
            {
                this.IssueViewModel.AddComment(CommentToAdd);
                this.CommentToAdd = "";
            }
        }

        public bool AddCommentCmdCanExecute(object parameter)
        {
            return !String.IsNullOrEmpty(this.CommentToAdd) && this.IssueViewModel != null && !this.IssueViewModel.IsNew;
        }


        public bool AttachmentsSelected { get; set; }
        public bool PropertiesSelected { get; set; }
        public bool CommentsSelected { get; set; }


        public bool AuditTrailSelected { get; set; }


        /// <summary>
        /// Opens the file, lets the user edit it when it is a supported image, reads the raw bytes
        /// otherwise, and adds an attachment under a free name. With a binding, commandResult
        /// receives the image as base64 for the page. Returns false after any open, decode, read or
        /// naming failure, each reported to the user.
        /// </summary>
        internal bool Attach(string filePath, bool allowEditImage, out string commandResult, string caption = null, string binding = null)
        {
            Stream fileStream = null;
            commandResult = null;
            string fileName = Path.GetFileName(filePath);
            byte[] imageData;
            try
            {
                // FileShare.ReadWrite lets a file that another program holds open still be read.
                fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception ex)
            {
                MsgProvider.LogMessage("Cannot open file " + fileName, LogSeverity.Error, exp: ex);
                MsgProvider.MsgBox(
                    String.Format(LocalizedStrings.FileNotAccessibleError, fileName),
                    LocalizedStrings.FileUploadVm_Upload_Attachment, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            imageData = null;
            // Supported extensions are matched as patterns. Example: "Photo.JPG" is checked as
            // "*.jpg".
            if (!ImageHelper.SupportedImgExt.ToList().Contains("*" + Path.GetExtension(fileName).ToLower()))
            {
                allowEditImage = false;
            }
            if (allowEditImage)
            {
                var fileImage = new System.Windows.Media.Imaging.BitmapImage();
                try
                {
                    fileImage.BeginInit();
                    fileImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.None;
                    fileImage.StreamSource = fileStream;
                    fileImage.EndInit();
                }
                catch (Exception ex)
                {
                    MsgProvider.LogMessage("Cannot convert file " + fileName + " to image", LogSeverity.Error, exp: ex);
                    MsgProvider.MsgBox(LocalizedStrings.IncorrectImageFormat,
                        LocalizedStrings.FileUploadVm_Upload_Attachment, MessageBoxButton.OK, MessageBoxImage.Error);
                    fileStream.Close();
                    fileStream = null;
                    return false;
                }
                imageData = ImageEditor.EditImage(fileImage);
                // A null result that was not a cancel falls back to the original bytes, so the
                // stream is rewound for the read below. After a cancel, imageData stays null while
                // allowEditImage is still true, so nothing is read or attached and the method
                // returns true.
                if (imageData == null && !ImageEditor.Cancelled)
                {
                    allowEditImage = false;
                    fileStream.Position = 0;
                    MsgProvider.MsgBox(String.Format(LocalizedStrings.CannotSaveImageChangesError, fileName), LocalizedStrings.IssueFormVm_SaveCmdExecute_Failed_to_save_the_changes, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            if (imageData == null && !allowEditImage)
            {
                // The whole file is read in a single Read call into a buffer sized to the stream's
                // length.
                imageData = new byte[fileStream.Length];
                try
                {
                    fileStream.Read(imageData, 0, (int)fileStream.Length);
                }
                catch (Exception ex)
                {
                    MsgProvider.LogMessage("Cannot read file " + fileName, LogSeverity.Error, exp: ex);
                    MsgProvider.MsgBox(
                        String.Format(LocalizedStrings.FileNotAccessibleError, fileName),
                        LocalizedStrings.FileUploadVm_Upload_Attachment, MessageBoxButton.OK, MessageBoxImage.Error);
                    fileStream.Close();
                    fileStream = null;
                    return false;
                }
            }
            fileStream.Close();
            fileStream = null;
            if (imageData != null)
            {
                var availableAttachName = GetAvailableAttachName(fileName);
                if (!string.IsNullOrEmpty(availableAttachName))
                {
                    this.IssueViewModel.AddAttachment(availableAttachName, caption, imageData, binding);
                }
                else
                {
                    MsgProvider.LogMessage("Cannot add attachment " + fileName, LogSeverity.Error);
                    MsgProvider.MsgBox(LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_Failed_to_create_the_attachment_,
                        LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // Form is bound to attachment.data or to attachment.thumbnail data dynamically by image base64 data.
                if (!string.IsNullOrEmpty(binding))
                {
                    var ext = Path.GetExtension(fileName).ToLower();
                    // The extension is passed without its dot, for example ".png" becomes "png".
                    commandResult = ImageHelper.ToBase64(imageData, ext.Remove(0, 1));
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps asking for a file until one is attached or the user cancels, which returns an
        /// empty path.
        /// </summary>
        public void AddAttachmentCmdExecute(object parameter)
        {
            while (true)
            {
                var filePath = this.IssueViewModel.IssuesListViewModel.SelectFileProvider.SelectFile(LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_Select_document_to_attach
                                                                                                    , LocalizedStrings.IssueFormVm_AddAttachmentCmdExecute_All_Files, new[] { "*.*" }.ToList());
                if (string.IsNullOrEmpty(filePath)) return;
                string commandResult;
                if (Attach(filePath, true, out commandResult)) break;
            }
        }

        public bool AddAttachmentCmdCanExecute(object parameter)
        {
            return this.IssueViewModel != null && !this.IssueViewModel.IsNew;
        }

        #endregion

        /// <summary>
        /// Example: "12" gives 12, while "a" or "" gives null.
        /// </summary>
        public static int? NullableTryParseInt32(string text)
        {
            int number;
            return Int32.TryParse(text, out number) ? (int?)number : null;
        }

        /// <summary>
        /// Returns the name unchanged when no attachment starts with its base name and ends with
        /// its extension. Otherwise it appends one more than the highest number found after the
        /// last underscore, or 1 when none parse. Example: with "scan.png" and "scan_2.png"
        /// attached, "scan.png" becomes "scan_3.png". With only "scan.png", it becomes
        /// "scan_1.png". Any exception is logged and yields null.
        /// </summary>
        public string GetAvailableAttachName(string attachedFileName)
        {
            var attachExt = Path.GetExtension(attachedFileName);
            var attachName = Path.GetFileNameWithoutExtension(attachedFileName);
            if (attachName == null || attachExt == null)
                return null;
            try
            {
                var existingNames =
                    this.IssueViewModel.Attachments.Where(
                        at => at.FileName.StartsWith(attachName) && at.FileName.EndsWith(attachExt))
                        .Select(at => Path.GetFileNameWithoutExtension(at.FileName));
                if (!existingNames.Any())
                    return attachedFileName;
                var namesUsed = existingNames
                                .Select(name => name.Split('_').Last())
                                .Select(strIdx => NullableTryParseInt32(strIdx))
                                .Where(idx => idx.HasValue).ToList();
                int? maxIdx;
                if (!namesUsed.Any())
                {
                    maxIdx = 1;
                }
                else
                {
                    maxIdx = namesUsed.Max();
                    maxIdx = maxIdx == null ? null : (int?)(maxIdx.Value + 1);
                }
                return attachName + "_" + maxIdx + attachExt;
            }
            catch (Exception ex)
            {
                MsgProvider.LogMessage("Failed to generate attachment name", LogSeverity.Error, exp: ex);
                return null;
            }
        }

        /// <summary>
        /// Takes an image from the provider, passes it through the image editor, and attaches the
        /// result under a free version of the provider's image name with an empty caption. A null
        /// editor result attaches nothing.
        /// </summary>
        public void CaptureAttachmentCmdExecute(object parameter)
        {
            var imgData = ImageEditor.EditImage(this.ImageProvider.GetImage());
            if (imgData != null)
            {
                var availableAttachName = GetAvailableAttachName(this.ImageProvider.ImageName);
                if (!string.IsNullOrEmpty(availableAttachName))
                {
                    this.IssueViewModel.AddAttachment(availableAttachName, String.Empty, imgData);
                }
                else
                {
                    MsgProvider.MsgBox(LocalizedStrings.IssueFormVm_CaptureAttachmentCmdExecute_Failed_to_create_the_attachment_,
                        LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Requires a provider that can supply an image and a saved issue.
        /// </summary>
        public bool CaptureAttachmentCmdCanExecute(object parameter)
        {
            return this.ImageProvider != null && this.ImageProvider.CanProvideImage && this.IssueViewModel != null && !this.IssueViewModel.IsNew;
        }

        #region WorkflowCommands

        /// <summary>
        /// Transits along the default transition and, on failure, shows a message naming its first
        /// end state.
        /// </summary>
        public void WfTransitCmdExecute(object parameter)
        {
            if (_defaultTransition == null)
                return;
            if (!WfTransitToState(_defaultTransition))
            {
                MsgProvider.MsgBox(
                    String.Format(LocalizedStrings.IssueFormVm_FailedTransitToState_0, _defaultTransition.End[0]),
                    LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public bool WfTransitCmdCanExecute(object parameter)
        {
            return HasDefTransition;
        }

        #endregion
    }
}
