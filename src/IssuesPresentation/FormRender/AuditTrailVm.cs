/*
 * Turns an issue's audit records into a flat list of display rows, one per changed property, and
 * shows them in a WPF DataGrid through a filtered collection view. Init must be called first: it
 * stores the issue, the grid and the name, type and grid-property maps, then runs
 * UpdateAuditTrail, which rebuilds AuditRecords and rebinds the grid. Grid-row property paths are
 * rewritten to show row numbers taken from the issue's current data, and date and Closed values
 * are reformatted for display. The six filter strings and ShowFilters drive FilterItem, and each
 * change to them calls RefreshFilter, which re-runs the view filter and adjusts column widths.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using IssuesPresentation.Utils;
using IssuesProvider.IrsModel;
using IssuesPresentation;

namespace IssuesPresentation.FormRender
{

    public class AuditTrailVm : PropertyObservable
    {
        /// <summary>
        /// Both stay null until Init; UpdateAuditTrail returns at once while either is null, so
        /// calls made before Init do nothing.
        /// </summary>
        private DataGrid _auditTrailGrid;
        private IssueViewModel _issueVm;

        /// <summary>
        /// Maps raw property keys to display names; grid base names that appear before '[' in a
        /// path must be keys here, because UpdateAuditTrail reads them with the indexer, not
        /// ContainsKey.
        /// </summary>
        private Dictionary<string, string> _propNames = new Dictionary<string, string>();

        /// <summary>
        /// Maps raw property keys to a type tag; only the tags "date" and "dateTime" change how
        /// values are shown.
        /// </summary>
        private Dictionary<string, string> _propTypes = new Dictionary<string, string>();

        /// <summary>
        /// Names of instance properties that hold grid rows; they are used only to number rows in
        /// the row index.
        /// </summary>
        private List<string> _gridNames = new List<string>();

        /// <summary>
        /// Default view of AuditRecords, set by UpdateAuditTrail; RefreshFilter checks it for null
        /// because it stays unset until the first rebuild.
        /// </summary>
        private ICollectionView _dataGridCollection;

        private string _actionFilter;
        private string _recordByFilter;
        private string _recordDateFilter;
        private string _propertyFilter;
        private string _oldValueFilter;
        private string _newValueFilter;

        /// <summary>
        /// While false, FilterItem lets every row through whatever the filter strings hold.
        /// </summary>
        private bool _showFilters;

        public AuditTrailVm()
        {
            this.AuditRecords = new ObservableCollection<AuditRecordVm>();
        }

      

        public ObservableCollection<AuditRecordVm> AuditRecords { get; set; }

        /// <summary>
        /// Splitting on both brackets breaks a path such as "Lines[abc]Qty" into "Lines", "abc" and
        /// "Qty"; RemoveEmptyEntries drops the empty piece left after a trailing ']' as in
        /// "Lines[abc]", giving two parts.
        /// </summary>
        private char[] charSeparators = new char[] { '[', ']' };

        /// <summary>
        /// Replaces any maps given earlier and builds the list right away, so the grid is filled
        /// when Init returns.
        /// </summary>
        public void Init(IssueViewModel issueVm, DataGrid auditTrailGrid, Dictionary<string, string> propNames, Dictionary<string, string> propTypes, List<string> gridNames)
        {
            _issueVm = issueVm;
            _auditTrailGrid = auditTrailGrid;
            _propNames = propNames;
            _propTypes = propTypes;
            _gridNames = gridNames;

            UpdateAuditTrail();
        }

        public void UpdateAuditTrail()
        {
            if (_auditTrailGrid == null || _issueVm == null) {
                return;
            }

            // Clearing first makes repeated calls rebuild the list rather than append to it.
            AuditRecords.Clear();

            // An instance without an id gets no rows, but the binding at the end still runs and
            // shows the empty list.
            if (_issueVm.Issue.Instance.instanceId != null)
            {

                //Build index "row id"-->"row number" for the Actual data
                var actualRowIndex = new Dictionary<string, string>();

                // Row numbers are 1-based and restart for each grid property, but the dictionary
                // is shared, so an id found in two grids keeps the first grid's number. Example:
                // rows with ids a and b in the first grid give a→"1" and b→"2".
                if (_gridNames.Any()) {
                    foreach (var gridProp in _gridNames) {
                        if (!string.IsNullOrEmpty(gridProp)) {

                            ArrayList lines = null;
                            if (_issueVm.Issue.Instance.properties.ContainsKey(gridProp))
                            {
                                lines = _issueVm.Issue.Instance.properties[gridProp] as ArrayList;
                            }
                            int idx = 0;
                            if (lines != null)
                            {
                                // Each element is cast to a string-keyed dictionary and its "id"
                                // entry is read, so every row must be such a dictionary with an
                                // "id".
                                foreach (Dictionary<string, object> row in lines)
                                {
                                    idx++;
                                    if (!actualRowIndex.ContainsKey(row["id"].ToString()))
                                    {
                                        actualRowIndex.Add(row["id"].ToString(), idx.ToString());
                                    }
                                }
                            }
                        }
                    }
                }

                // Each change becomes its own row, and inserting at index 0 reverses the order, so
                // the last record in Issue.AuditRecords, and the last change within a record,
                // appear first.
                foreach (var rec in _issueVm.Issue.AuditRecords) {
                    if (rec.Changes.Count > 0) {
                        foreach (var change in rec.Changes) {
                            // Changes whose old and new text are equal produce no row; a record
                            // whose changes are all like this adds nothing at all.
                            if (change.OldValue != change.NewValue)
                            {
                                // The lookup uses the full raw key; when it is not mapped the raw
                                // path is kept and split below.
                                String useProp = _propNames.ContainsKey(change.Property) ? _propNames[change.Property] : change.Property;
                                String useOldValue = change.OldValue;
                                String useNewValue = change.NewValue;
                                String useAction = "";
                                //Split property name for first part propname[idx] and if available second part the grid property
                                var split = useProp.Split(charSeparators, StringSplitOptions.RemoveEmptyEntries);
                                //check if it is part of grid property
                                if (split.Count() > 1)
                                {
                                    //property of the grid
                                    useProp = _propNames[split[0]] + "[" + (actualRowIndex.ContainsKey(split[1]) ? actualRowIndex[split[1]] : LocalizedStrings.AuditTrailVmRowDeleted) + "]";
                                    // With two or more parts the row id is replaced by its current
                                    // number from actualRowIndex, or by the deleted-row text when
                                    // that id no longer exists. A third part means a cell changed
                                    // and is appended right after the bracket, so "Lines[abc]Qty"
                                    // with abc at row 2 becomes the display name of Lines plus
                                    // "[2]Qty". Two parts mean a whole row was added or removed,
                                    // told apart by whether the new value is empty.
                                    if (split.Count() > 2)
                                    {
                                        //about cell in th grid
                                        useAction = LocalizedStrings.AuditTrailVmGridRowModified;
                                        useProp += split[2];
                                    }
                                    else if (string.IsNullOrEmpty(change.NewValue))
                                    {
                                        //grid row deleted
                                        useAction = LocalizedStrings.AuditTrailVmGridRowDeleted;
                                        // The new value is already empty here, so blanking the old
                                        // one leaves both value columns empty for a deleted row.
                                        useOldValue = "";
                                    }
                                    else {
                                        //grid row added
                                        useAction = LocalizedStrings.AuditTrailVmGridRowAdded;
                                        // For an added row the non-empty new value is blanked, so
                                        // only the action text marks the addition.
                                        useNewValue = "";
                                    }
                                }

                                // The type lookup uses the raw change.Property, not the display
                                // name, so a cell path is matched only if its full bracketed key
                                // is in _propTypes.
                                if (_propTypes.ContainsKey(change.Property))
                                {
                                    if (_propTypes[change.Property] == "date" || _propTypes[change.Property] == "dateTime")
                                    {
                                        DateTime aDateTime;
                                        // Text that does not parse as a date is left as it is;
                                        // "date" shows the short date only, "dateTime" the full
                                        // default format of the current culture.
                                        if (DateTime.TryParse(useOldValue, out aDateTime))
                                        {
                                            if (_propTypes[change.Property] == "date")
                                            {
                                                useOldValue = aDateTime.ToShortDateString();
                                            }
                                            else
                                            {
                                                useOldValue = aDateTime.ToString();
                                            }
                                        }
                                        
                                        if (DateTime.TryParse(useNewValue, out aDateTime))
                                        {
                                            if (_propTypes[change.Property] == "date")
                                            {
                                                useNewValue = aDateTime.ToShortDateString();
                                            }
                                            else
                                            {
                                                useNewValue = aDateTime.ToString();
                                            }
                                        }
                                    }
                                }

                                // Closed values are read from the raw change values, not the
                                // copies above, and must be text Convert.ToBoolean accepts, such
                                // as "True" or "false"; empty values keep their text.
                                if (change.Property == "Closed")
                                {
                                    if (!string.IsNullOrEmpty(change.OldValue))
                                    {
                                        useOldValue = ClosedBoolToOpenClosedConverter.Convert((bool?)Convert.ToBoolean(change.OldValue));
                                    }
                                    
                                    if (!string.IsNullOrEmpty(change.NewValue))
                                    {
                                        useNewValue = ClosedBoolToOpenClosedConverter.Convert((bool?)Convert.ToBoolean(change.NewValue));
                                    }
                                }

                                // The shown row carries a new record built from the source
                                // record's instance and the derived action text, not the source
                                // record itself.
                                var customRecord = new CustomActionAuditRecord(rec.Instance, useAction);

                                var customChange = new PropertyChangeWrapper(useProp, useOldValue, useNewValue);

                                // The AuditRecordVm constructor passes the change through
                                // CloneWithNumberedItems, which rewrites the path again only if
                                // the text before '[' names a collection in the instance.
                                AuditRecords.Insert(0, new AuditRecordVm(_issueVm.Issue.Instance, customRecord, customChange));
                            }
                        }
                    }
                    else {
                        // A record with no changes is still listed once, with a null Change, so
                        // any property or value filter excludes it.
                        AuditRecords.Insert(0, new AuditRecordVm(_issueVm.Issue.Instance, rec, null));
                    }
                }
            }

            //Set filter
            _dataGridCollection = CollectionViewSource.GetDefaultView(this.AuditRecords);
            // GetDefaultView returns the same view on each call for this collection, so a rebuild
            // just reassigns the filter and the binding.
            _dataGridCollection.Filter = FilterItem;
            _auditTrailGrid.ItemsSource = _dataGridCollection;
        }

        /// <summary>
        /// After the filter re-runs, an empty view gets star widths on every column so the empty
        /// grid fills its width; otherwise only star columns switch to Auto to fit their content,
        /// and other widths are left alone.
        /// </summary>
        public void RefreshFilter() {
            if (_dataGridCollection != null) {
                _dataGridCollection.Refresh();
                if (_dataGridCollection.IsEmpty)
                {
                    foreach (var column in _auditTrailGrid.Columns) {
                        column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                    }
                }
                else {
                    foreach (var column in _auditTrailGrid.Columns)
                    {
                        if (column.Width.IsStar)
                        {
                            column.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
                        }
                    }
                }
            }
        }

        #region Filter

        public String ActionFilter
        {
            get { return _actionFilter; }
            set
            {
                // Acts only on a real change, then notifies bindings and re-runs the filter; null
                // and "" differ here, so the first clear after construction still refreshes. The
                // other filter setters follow the same pattern.
                if (_actionFilter != value)
                {
                    _actionFilter = value;
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ActionFilter));

                    RefreshFilter();
                }
            }
        }

        public String RecordByFilter
        {
            get { return _recordByFilter; }
            set
            {
                if (_recordByFilter != value)
                {
                    _recordByFilter = value;
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => RecordByFilter));

                    RefreshFilter();
                }
            }
        }

        public String RecordDateFilter
        {
            get { return _recordDateFilter; }
            set
            {
                if (_recordDateFilter != value)
                {
                    _recordDateFilter = value;
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => RecordDateFilter));

                    RefreshFilter();
                }
            }
        }

        public String PropertyFilter
        {
            get { return _propertyFilter; }
            set
            {
                if (_propertyFilter != value)
                {
                    _propertyFilter = value;
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PropertyFilter));

                    RefreshFilter();
                }
            }
        }

        public String OldValueFilter
        {
            get { return _oldValueFilter; }
            set
            {
                if (_oldValueFilter != value)
                {
                    _oldValueFilter = value;
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => OldValueFilter));

                    RefreshFilter();
                }
            }
        }

        public String NewValueFilter
        {
            get { return _newValueFilter; }
            set
            {
                if (_newValueFilter != value)
                {
                    _newValueFilter = value;
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => NewValueFilter));

                    RefreshFilter();
                }
            }
        }

        public bool ShowFilters
        {
            get { return _showFilters; }
            set
            {
                // Turning filters on or off clears all six strings, each clear refreshing on its
                // own if it changed; the final RefreshFilter covers the case where all were
                // already empty.
                if (_showFilters != value)
                {
                    _showFilters = value;
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowFilters));

                    //clear filters
                    ActionFilter = "";
                    RecordByFilter = "";
                    RecordDateFilter = "";
                    PropertyFilter = "";
                    OldValueFilter = "";
                    NewValueFilter = "";
                    RefreshFilter();
                }
            }
        }

        /// <summary>
        /// Every non-empty filter must match as a case-insensitive substring in the current
        /// culture, and all of them must hold; a row with an empty or missing field fails any
        /// filter on that field. Example: PropertyFilter "qty" keeps a row whose property is
        /// "Lines[2]Qty".
        /// </summary>
        public bool FilterItem(object o)
        {
            var item = o as AuditRecordVm;

            if (item == null) { return false; }

            if (!ShowFilters) { return true; }

            if (!string.IsNullOrEmpty(ActionFilter))
            {
                if (string.IsNullOrEmpty(item.Record.Action) || -1 == item.Record.Action.IndexOf(ActionFilter, StringComparison.CurrentCultureIgnoreCase)) { return false; }
            }

            if (!string.IsNullOrEmpty(RecordByFilter))
            {
                if (string.IsNullOrEmpty(item.Record.RecordBy) || -1 == item.Record.RecordBy.IndexOf(RecordByFilter, StringComparison.CurrentCultureIgnoreCase)) { return false; }
            }

            if (!string.IsNullOrEmpty(RecordDateFilter))
            {
                // Dates are matched against their short-date text, so the filter follows the
                // current culture's date format, and a fragment such as a year alone still
                // matches.
                if (-1 == item.Record.RecordDate.ToShortDateString().IndexOf(RecordDateFilter, StringComparison.CurrentCultureIgnoreCase)) { return false; }
            }

            if (!string.IsNullOrEmpty(PropertyFilter))
            {
                if (item.Change == null || string.IsNullOrEmpty(item.Change.Property) || -1 == item.Change.Property.IndexOf(PropertyFilter, StringComparison.CurrentCultureIgnoreCase)) { return false; }
            }

            if (!string.IsNullOrEmpty(OldValueFilter))
            {
                if (item.Change == null || string.IsNullOrEmpty(item.Change.OldValue) || -1 == item.Change.OldValue.IndexOf(OldValueFilter, StringComparison.CurrentCultureIgnoreCase)) { return false; }
            }

            if (!string.IsNullOrEmpty(NewValueFilter))
            {
                if (item.Change == null || string.IsNullOrEmpty(item.Change.NewValue) || -1 == item.Change.NewValue.IndexOf(NewValueFilter, StringComparison.CurrentCultureIgnoreCase)) { return false; }
            }

            return true;
        }

        #endregion Filter
    }
}
