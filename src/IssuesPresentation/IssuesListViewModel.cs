/*
 * Drives a WPF issue list for one IrsProject: it fills a class list from the project, loads the
 * selected class's issues on a background task, and shows them in a DataGrid through a paged,
 * sorted and filtered PagingCollectionView. Setting Project, or signing in while a project is set,
 * starts DoLoading, which rebuilds the classes and then reloads issues through the SelectedClass
 * setter or ReloadIssues. The IsLoading flag is shared by these loaders and the commands, and a
 * load that finds it set returns at once. Filter and option properties re-run FilterItem through
 * RefreshFilter, and the paging commands move the view's current page. The view must assign
 * IssuesDataGrid and CircularProgressCtrl before loading or filtering, because both are used
 * without null checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using IssuesPresentation.Controls;
using IssuesPresentation.FormRender;
using IssuesPresentation.Utils;
using IssuesProvider;
using static IssuesProvider.IrsClient;
using IssuesProvider.IrsModel;

namespace IssuesPresentation
{
    public class IssuesListViewModel : PropertyObservable
    {
        #region Private fields

        /// <summary>
        /// Project whose classes and issues are listed. The Project setter assigns it and fires
        /// change events, while the sign-in handler replaces it directly with no events.
        /// </summary>
        private IrsProject _project;
        /// <summary>
        /// Lazily built by the FormBuilder getter. It is cleared on sign-out and on each issue
        /// reload, so the next read builds one for the current project.
        /// </summary>
        private IrsFormBuilder _formBuilder;

        // Filters
        private bool _showFilters;
        /// <summary>
        /// Option flags read by FilterItem. Each flag that is set adds its own restriction, and
        /// ShowAllIssues adds none.
        /// </summary>
        private bool _showClosedIssues;
        private bool _showOpenedIssues;
        private bool _showAllIssues;
        private bool _showMyIssues;
        /// <summary>
        /// Text filters matched as case-insensitive substrings, and only while ShowFilters is on. A
        /// null or empty filter is skipped.
        /// </summary>
        private string _idFilter;
        private string _subjectFilter;
        private string _modelFilter;
        private string _statusFilter;
        private string _assignedToFilter;
        private string _createdByFilter;
        private string _createdOnFilter;
        private string _priorityFilter;

        private Application _app;
        /// <summary>
        /// Page size handed to each new PagingCollectionView.
        /// </summary>
        public const int IssuesOnPage = 20;
        /// <summary>
        /// Built on first read of DTLimits. A choice's index times 30 gives the day window
        /// ReloadIssues keeps, so the order of the entries matters.
        /// </summary>
        private List<string> _dTLimits;
        /// <summary>
        /// Current window choice. Comparing it to the ForAlltime text decides whether all issues
        /// are fetched.
        /// </summary>
        private string _selectedDTLimit;
        #endregion

        #region Public fields

        /// <summary>
        /// Guards every load path and the commands. Only one DoLoading or ReloadIssues pass runs at
        /// a time, and a second call simply returns.
        /// </summary>
        private bool _isLoading;
        private IssueClassViewModel _selectedClass = null;
        private bool _showDetails;
        private IssueViewModel _selectedIssue;
        #endregion

        #region Constructor

        /// <summary>
        /// Grid whose columns are resized by the filter setters and RefreshFilter, and whose
        /// ItemsSource receives the new view on each reload. The filter setters index columns 0 to
        /// 7, so at least eight columns are expected.
        /// </summary>
        internal DataGrid IssuesDataGrid { get; set; }
        /// <summary>
        /// Progress control whose spinner animation the IsLoading setter starts and stops.
        /// </summary>
        internal CircularProgress CircularProgressCtrl { get; set; }

        /// <summary>
        /// The collections and commands are created inside Dispatcher.Invoke so that they belong to
        /// the UI thread. Setting ShowAllIssues here calls RefreshFilter, which returns at once
        /// because no view exists yet.
        /// </summary>
        public IssuesListViewModel()
        {
            CurrentApp.Dispatcher.Invoke(new Action(() =>
            {
                IssueClases = new ObservableCollection<IssueClassViewModel>();
                Issues = new ObservableCollection<IssueViewModel>();
                ReloadCmd = new ObservableCommand(ReloadCmdCanExecute, ReloadCmdExecute, this, CommandIds.Reload);
                CreateIssueCmd = new ObservableCommand(CreateIssueCmdCanExecute, CreateIssueCmdExecute, this,
                    CommandIds.CreateIssue);
                IssuesNextPageCmd = new ObservableCommand(IssuesNextPageCmdCanExecute, IssuesNextPageCmdExecute, this,
                    CommandIds.IssuesNextPage);
                IssuesPrevPageCmd = new ObservableCommand(IssuesPrevPageCmdCanExecute, IssuesPrevPageCmdExecute, this,
                    CommandIds.IssuesPrevPage);
            }));
            ShowAllIssues = true;
            PropertiesSelected = true;
            // The subscription lets a later sign-in reload the project, and a sign-out drop the
            // cached form builder.
            SessionProvider.SignInStatusChanged += SessionProvider_SignInStatusChanged;
            SelectFileProvider = new DefaultSelectFileProvider();
        }

        #endregion

        /// <summary>
        /// Reacts to sign-in changes. A sign-out only discards the form builder. A sign-in reloads
        /// the current project from the server, if there is one.
        /// </summary>
        private void SessionProvider_SignInStatusChanged(object sender, SignInStatusChangedEventArgs e)
        {
            if (!e.Change)
            {
                _formBuilder = null;
                return;
            }
            if (_project == null) return;
            // A project that failed to load is rebuilt from its ID, so the full reload starts from
            // a fresh object instead of the failed one.
            if (_project.FailedToLoad)
            {
                _project = new IrsProject(_project.ID);
            }

            // fullReload asks the project for fresh form definitions, workflows and issues before
            // the class list is rebuilt.
            DoLoading(true);
        }

        #region Public properties

        public ImageProvider ImageProvider { get; set; }

        public ISelectFileProvider SelectFileProvider { get; set; }

        internal string CurrentUserFullName { get; set; }

        /// <summary>
        /// Built on first access for whatever _project is at that moment. Clearing _formBuilder
        /// makes the next access build a new one.
        /// </summary>
        public IrsFormBuilder FormBuilder
        {
            get
            {
                if (_formBuilder == null)
                {
                    _formBuilder = new IrsFormBuilder(_project);
                }
                return _formBuilder;
            }
        }

        /// <summary>
        /// Assigning a different project rebuilds the class list and issues. Assigning the same
        /// reference does nothing.
        /// </summary>
        public IrsProject Project
        {
            get { return _project; }
            set
            {
                if (_project == value)
                    return;

                _project = value;
                
                // The first class is written straight to the field, bypassing the SelectedClass
                // setter, so no issue load starts yet. DoLoading then sees it as the previous
                // selection and restores it by ClassName and DisplayName from the rebuilt list.
                if (_project != null)
                {
                    // Pre-select the first class
                    var firstClass = _project.GetIssueClasses().FirstOrDefault();
                    if (firstClass != null)
                        _selectedClass = new IssueClassViewModel(firstClass);
                }

                // The notifications below are raised after DoLoading, so bindings read the rebuilt
                // class list and the restored selection.
                DoLoading();

                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IssueClases));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SelectedClass));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => Project));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ProjectNotLoaded));
            }
        }

        /// <summary>
        /// Tells the view to show its not-loaded state: true when there is no project or the last
        /// issue load failed, but never while a load is running. For example, with a project set,
        /// FailedToLoad true and IsLoading false, it is true.
        /// </summary>
        public bool ProjectNotLoaded
        {
            get { return (_project == null || FailedToLoad) && !IsLoading; }
        }

        /// <summary>
        /// Set by ReloadIssues: false after a pass that threw no exception, true after a failed
        /// one. The sign-in handler uses the project's own FailedToLoad, not this flag.
        /// </summary>
        public bool FailedToLoad { get; set; }


        #endregion

        #region Commands
        public ObservableCommand IssuesNextPageCmd { get; set; }
        public ObservableCommand IssuesPrevPageCmd { get; set; }
        public ObservableCommand ReloadCmd { get; set; }
        public ObservableCommand CreateIssueCmd { get; set; }

        /// <summary>
        /// Starts a full reload, with server requests, unless a load is already running.
        /// CreateIssueCmdExecute also calls it after a form turns out to be unapproved, or after an
        /// issue is created.
        /// </summary>
        public void ReloadCmdExecute(object parameter)
        {
            if (IsLoading) return;
            DoLoading(true);
        }

        public bool ReloadCmdCanExecute(object parameter)
        {
            return !IsLoading;
        }

        #endregion

        #region Filter-related Public Properties

        /// <summary>
        /// Turning the filter row on or off clears all eight text filters, so no hidden filter
        /// stays active. Each clear that changes a value triggers its own column resize and
        /// RefreshFilter, and the final call covers the case where nothing changed.
        /// </summary>
        public bool ShowFilters
        {
            get { return _showFilters; }
            set
            {
                if (_showFilters == value) return;
                _showFilters = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowFilters));
                // Filters start out null, so the first toggle really changes each one to an empty
                // string and runs its setter's side effects.
                IdFilter = "";
                SubjectFilter = "";
                ModelFilter = "";
                StatusFilter = "";
                CreatedByFilter = "";
                CreatedOnFilter = "";
                PriorityFilter = "";
                AssignedToFilter = "";

                RefreshFilter();
            }
        }

        /// <summary>
        /// These four flags only re-filter the loaded issues and never fetch from the project.
        /// FilterItem applies each flag that is true on its own, so setting two of them narrows the
        /// list by both.
        /// </summary>
        public bool ShowClosedIssues
        {
            get { return _showClosedIssues; }
            set
            {
                if (_showClosedIssues == value) return;
                _showClosedIssues = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowClosedIssues));
                RefreshFilter();
            }
        }

        public bool ShowOpenedIssues
        {
            get { return _showOpenedIssues; }
            set
            {
                if (_showOpenedIssues == value) return;
                _showOpenedIssues = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowOpenedIssues));
                RefreshFilter();
            }
        }

        public bool ShowAllIssues
        {
            get { return _showAllIssues; }
            set
            {
                if (_showAllIssues == value) return;
                _showAllIssues = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowAllIssues));
                RefreshFilter();
            }
        }

        public bool ShowMyOpenIssues
        {
            get { return _showMyIssues; }
            set
            {
                if (_showMyIssues == value) return;
                _showMyIssues = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowMyOpenIssues));
                RefreshFilter();
            }
        }

        /// <summary>
        /// Each text filter setter resizes its own grid column and re-filters. The column index
        /// follows the setter: Id 0, Subject 1, Model 2, Status 3, AssignedTo 4, CreatedBy 5,
        /// CreatedOn 6, Priority 7.
        /// </summary>
        public string IdFilter
        {
            get { return _idFilter; }
            set
            {
                if (_idFilter == value) return;
                _idFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IdFilter));
                ShrinkAutoColumn(0);
                RefreshFilter();
            }
        }

        public string SubjectFilter
        {
            get { return _subjectFilter; }
            set
            {
                if (_subjectFilter == value) return;
                _subjectFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SubjectFilter));
                ShrinkAutoColumn(1);
                RefreshFilter();
            }
        }

        public string ModelFilter
        {
            get { return _modelFilter; }
            set
            {
                if (_modelFilter == value) return;
                _modelFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ModelFilter));
                ShrinkAutoColumn(2);
                RefreshFilter();
            }
        }

        public string StatusFilter
        {
            get { return _statusFilter; }
            set
            {
                if (_statusFilter == value) return;
                _statusFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => StatusFilter));
                ShrinkAutoColumn(3);
                RefreshFilter();
            }
        }

        public string AssignedToFilter
        {
            get { return _assignedToFilter; }
            set
            {
                if (_assignedToFilter == value) return;
                _assignedToFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => AssignedToFilter));
                ShrinkAutoColumn(4);
                RefreshFilter();
            }
        }

        public string CreatedByFilter
        {
            get { return _createdByFilter; }
            set
            {
                if (_createdByFilter == value) return;
                _createdByFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => CreatedByFilter));
                ShrinkAutoColumn(5);
                RefreshFilter();
            }
        }

        public string CreatedOnFilter
        {
            get { return _createdOnFilter; }
            set
            {
                if (_createdOnFilter == value) return;
                _createdOnFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => CreatedOnFilter));
                ShrinkAutoColumn(6);
                RefreshFilter();
            }
        }

        public string PriorityFilter
        {
            get { return _priorityFilter; }
            set
            {
                if (_priorityFilter == value) return;
                _priorityFilter = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PriorityFilter));
                ShrinkAutoColumn(7);
                RefreshFilter();
            }
        }
        #endregion

        #region Refresh

        /// <summary>
        /// Re-measures one auto-sized column after its filter text changes. Columns with a fixed or
        /// star width are left alone.
        /// </summary>
        private void ShrinkAutoColumn(int index)
        {
            if (IssuesDataGrid.Columns[index].Width.IsAuto)
            {
                // The column is first pinned to its rendered pixel width, then given a new Auto
                // length based on that width plus one. Assigning a new Width value makes the grid
                // measure the column again.
                IssuesDataGrid.Columns[index].Width = (DataGridLength)IssuesDataGrid.Columns[index].ActualWidth;
                IssuesDataGrid.Columns[index].Width =
                    new DataGridLength(IssuesDataGrid.Columns[index].Width.DisplayValue + 1,
                        DataGridLengthUnitType.Auto);
            }
        }

        /// <summary>
        /// Re-applies paging and sorting without re-running the filter, and updates the page label
        /// and the enabled state of the paging buttons. It does nothing before the first issue load
        /// has created the view.
        /// </summary>
        public void Refresh()
        {
            if (DataGridCollection == null) return;

            DataGridCollection.Refresh();
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PagesCount));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageLabel));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageIdx));
            IssuesPrevPageCmd.RaiseCanExecuteChanged();
            IssuesNextPageCmd.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Re-runs FilterItem over every issue, then refreshes paging. It does nothing until
        /// ReloadIssues has built the view.
        /// </summary>
        public void RefreshFilter()
        {
            if (DataGridCollection == null) return;

            DataGridCollection.RefreshFilter();
            DataGridCollection.Refresh();
            // Keeps the current page in range when filtering leaves fewer pages. For example, if
            // the view is on page 4 and now reports 2 pages, PageIdx becomes 2, and its setter
            // calls Refresh. When the view reports 0 pages, PageIdx is set to 0.
            if (PageIdx > PagesCount)
                PageIdx = PagesCount;

            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => HasPages));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PagesCount));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageLabel));
            IssuesPrevPageCmd.RaiseCanExecuteChanged();
            IssuesNextPageCmd.RaiseCanExecuteChanged();

            // Auto columns are widened by one unit so the grid re-measures them against the rows
            // that are now visible. An empty view leaves the widths as they are.
            foreach (var c in IssuesDataGrid.Columns)
            {
                if (!DataGridCollection.IsEmpty)
                {
                    if (c.Width.IsAuto)
                    {
                        c.Width = new DataGridLength(c.Width.DisplayValue + 1, DataGridLengthUnitType.Auto);
                    }
                }
            }
        }


        /// <summary>
        /// Cached on first use. When Application.Current is null, a new Application is created so
        /// that a dispatcher is still available.
        /// </summary>
        internal Application CurrentApp
        {
            get { return _app ?? (_app = Application.Current ?? new Application()); }
        }

        #endregion

        #region Public properties and collections

        public ObservableCollection<IssueClassViewModel> IssueClases { get; private set; }
        /// <summary>
        /// Replaced with a new view on each successful issue load. Null until then, and every
        /// method that uses it checks for null first.
        /// </summary>
        public PagingCollectionView DataGridCollection { get; private set; }

        #endregion

        #region Load project

        #region Private methods

        /// <summary>
        /// Refreshes all issue classes and issues for the selected
        /// class in case of a full reload.
        /// </summary>
        /// <param name="fullReload">Optionally perform requests to Old-IRS and
        /// fully reload issues and other data</param>
        private void DoLoading(bool fullReload = false)
        {
            // With no project there is nothing to load, and the user name is cleared, so MyIssues
            // and the "my open issues" option match only issues assigned to no one.
            if (_project == null)
            {
                CurrentUserFullName = null;
                return;
            }
            // Captured here because MyIssues and FilterItem compare AssignedTo with this exact
            // display text.
            if (IsLoading) return;

            CurrentUserFullName = SessionProvider.CurrentUserDisplay;
            IsLoading = true;

            // Preserve previous class-selection
            var oldClass = SelectedClass;

            // Remove classes
            CurrentApp.Dispatcher.Invoke(new Action(() => IssueClases.Clear()));

            // A full reload refreshes form definitions, workflows, all issues and the issues
            // created in the last 90 days, measured in UTC, before the classes are read back from
            // the project.
            if (fullReload)
            {
                // Update form-definitions, workflows and issues
                _project.RequestFormDefinitions(true);
                _project.RequestWorkflows(true);
                _project.RequestIssues(true);
                _project.RequestIssuesByDate(DateTime.Now.ToUniversalTime().AddDays(-90), true);
            }

            // Repopulate issue classes
            var classes = _project.GetIssueClasses();
            // Classes are sorted by Classification, so the selector lists them in that order.
            classes.Sort((c1, c2) => c1.Classification.CompareTo(c2.Classification));
            foreach (var cl in classes)
            {
                // A class is skipped when an existing entry's DisplayName equals its
                // Classification, so repeated classifications show up only once.
                if (IssueClases.FirstOrDefault(ic => ic.DisplayName == cl.Classification) != null)
                    continue;

                IssueClases.Add(new IssueClassViewModel(cl));
            }

            // IsLoading is cleared before the selection is restored. The SelectedClass setter and
            // ReloadIssues both return at once while it is set, so no issues would load otherwise.
            // If the previous class is no longer in the list, SelectedClass becomes null and
            // ReloadIssues only empties the grid.
            CurrentApp.Dispatcher.Invoke(new Action(() =>
            {
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IssueClases));
                IsLoading = false;
            }));

            // Restore previous class selection. If no previous class, trigger a Reload.
            if (oldClass != null)
                SelectedClass = IssueClases.FirstOrDefault(icvm => icvm.ClassName == oldClass.ClassName && icvm.DisplayName == oldClass.DisplayName);
            else
                ReloadIssues();
        }

        /// <summary>
        /// Loads the issues of SelectedClass on a worker task, then builds a new paged view on the
        /// UI thread. The issue counts, the page state and the command states are published once
        /// the task ends, whether it succeeded or failed.
        /// </summary>
        private void ReloadIssues()
        {
            // Read before the guards, from the field itself, not from the SelectedDTLimit getter
            // that supplies the 90-day default.
            bool forAllTime = string.Equals(_selectedDTLimit, LocalizedStrings.ForAlltime);
            if (_project == null)
            {
                CurrentUserFullName = null;
                return;
            }
            if (IsLoading) return;

            IsLoading = true;

            // Remove issues for old class
            CurrentApp.Dispatcher.Invoke(new Action(() => Issues.Clear()));

            // The counts are announced right after clearing, so the labels show zero while the
            // task runs.
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => OpenedIssues));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ClosedIssues));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => MyIssues));

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                try
                {
                    if (SelectedClass != null)
                    {
                        // Unless "for all time" is chosen, the project is asked only for issues
                        // from the last 90 days. Shorter windows are cut down further on the UI
                        // thread.
                        var issues = (forAllTime) 
                                        ? _project.AllIssues(SelectedClass.Object)
                                        : _project.AllIssuesByDate(SelectedClass.Object, DateTime.Now.ToUniversalTime().AddDays(-90));

                        // The query is deferred, so each IssueViewModel is created only when the
                        // loop below enumerates it inside the dispatcher call, on the UI thread.
                        var issueModels = from issue in issues
                                          select new IssueViewModel(issue, this);
                        // Dropped so that the next FormBuilder read builds one from the freshly
                        // loaded project data.
                        _formBuilder = null;

                        CurrentApp.Dispatcher.Invoke(new Action(() =>
                        {
                            // With an existing view, its refresh is deferred until the block ends.
                            // On the first load a WaitCursor is shown instead, since there is no
                            // view to defer.
                            using (GetCollectionRefresh())
                            {
                                // The collection view will be recreated,
                                // so we should take a copy of the old sort info
                                Issues.Clear();
                                // The sort is copied from the old view, which is about to be
                                // replaced, so the user's chosen column and direction carry over.
                                SortDescription? oldSort = null;
                                if (DataGridCollection != null)
                                {
                                    oldSort = DataGridCollection.SortInfo;
                                }

                                foreach (var iVm in issueModels)
                                {
                                    // The window index selects the cutoff in steps of 30 days. For
                                    // example, the third entry (index 2) gives AddDays(-60), and
                                    // every issue created on or before that moment in UTC is
                                    // skipped.
                                    if (!forAllTime && iVm.DateCreated <= DateTime.Now.ToUniversalTime().AddDays(_dTLimits.IndexOf(_selectedDTLimit) * -30))
                                    { continue; }
                                    Issues.Add(iVm);
                                }
                                // A new view is built over the refilled collection, paged at
                                // IssuesOnPage issues per page.
                                DataGridCollection = new PagingCollectionView(Issues, IssuesOnPage);
                                // The sort is added to SortDescriptions and also passed to
                                // OnGridSorting. The else branch does the same for the default
                                // sort, which is DateCreated descending.
                                if (oldSort.HasValue)
                                {
                                    // Restore sort
                                    DataGridCollection.SortDescriptions.Add(
                                        new SortDescription(oldSort.Value.PropertyName, oldSort.Value.Direction));
                                    DataGridCollection.OnGridSorting(oldSort.Value.PropertyName,
                                        oldSort.Value.Direction == ListSortDirection.Ascending, false);
                                }
                                else
                                {
                                    // Default sort
                                    DataGridCollection.SortDescriptions.Add(
                                        new SortDescription(
                                            PropertySupport.ExtractPropertyName<IssueViewModel, DateTime>(
                                                (i => i.DateCreated)),
                                            ListSortDirection.Descending));
                                    DataGridCollection.OnGridSorting(
                                        PropertySupport.ExtractPropertyName<IssueViewModel, DateTime>(
                                            (i => i.DateCreated)),
                                        false, false);
                                }
                                // The filter is attached after sorting, so the current option
                                // flags and text filters apply to the new issue set at once.
                                DataGridCollection.Filter = FilterItem;
                                // Each reload starts on the first page, and the view is assigned
                                // to the grid last.
                                PageIdx = 1;
                                // Fill the grid
                                IssuesDataGrid.ItemsSource = DataGridCollection;
                            }
                        }));
                    }

                    // Also cleared when no class is selected, since that pass threw nothing.
                    FailedToLoad = false;
                }
                catch
                {
                    // The log call runs on the UI thread, and the failure is recorded so that
                    // ProjectNotLoaded can turn true.
                    CurrentApp.Dispatcher.Invoke(new Action(() =>
                    {
                        MsgProvider.LogMessage("Issues are not loaded for category " + SelectedClass.DisplayName,
                            LogSeverity.Error, false, null);
                    }));
                    FailedToLoad = true;
                }
                // Runs after both success and failure, so IsLoading is always cleared and the
                // commands become usable again.
                CurrentApp.Dispatcher.Invoke(new Action(() =>
                {
                    // Update properties
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => HasPages));
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageIdx));
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageLabel));
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => OpenedIssues));
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ClosedIssues));
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => MyIssues));
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => FailedToLoad));
                    IsLoading = false;
                    ReloadCmd.RaiseCanExecuteChanged();
                    CreateIssueCmd.RaiseCanExecuteChanged();
                    IssuesPrevPageCmd.RaiseCanExecuteChanged();
                    IssuesNextPageCmd.RaiseCanExecuteChanged();
                }));

            });
        }

        #endregion

        #endregion

        #region List-related public methods

        /// <summary>
        /// Built once, on first read. Entry 0 means no date limit; entries 1 to 3 are the 30, 60
        /// and 90 day windows that ReloadIssues derives from their positions.
        /// </summary>
        public List<string> DTLimits
        {
            get
            {
                if (_dTLimits == null)
                {
                    _dTLimits = new List<string>();
                    _dTLimits.Add(LocalizedStrings.ForAlltime);
                    _dTLimits.Add(string.Format(LocalizedStrings.IssueList_ForLast_days, "30"));
                    _dTLimits.Add(string.Format(LocalizedStrings.IssueList_ForLast_days, "60"));
                    _dTLimits.Add(string.Format(LocalizedStrings.IssueList_ForLast_days, "90"));
                }
                return _dTLimits;
            }
        }

        /// <summary>
        /// The getter falls back to the 90-day entry, which matches the window that DoLoading and
        /// ReloadIssues request from the project.
        /// </summary>
        public string SelectedDTLimit
        {
            get
            {
                if (string.IsNullOrEmpty(_selectedDTLimit))
                {
                    _selectedDTLimit = string.Format(LocalizedStrings.IssueList_ForLast_days, "90");
                }
                return _selectedDTLimit;
            }
            set
            {
                if (_selectedDTLimit == value) return;
                // While loading, the change is refused. The property is still announced, so the
                // bound selector goes back to the current value.
                if (IsLoading)
                {
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SelectedDTLimit));
                    return;
                }

                _selectedDTLimit = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SelectedDTLimit));

                ReloadIssues();
            }
        }

        /// <summary>
        /// Predicate of the paging view. A non-issue item is rejected, each option flag that is
        /// true must hold, and then, only if ShowFilters is on, every non-empty text filter must
        /// occur in its field.
        /// </summary>
        public bool FilterItem(object o)
        {
            var issue = o as IssueViewModel;
            if (issue == null) return false;

            // Option buttons
            if (ShowClosedIssues && issue.Closed != true) return false;
            // "Opened" excludes only issues whose Closed is true, while "closed" requires Closed
            // to be true.
            if (ShowOpenedIssues && issue.Closed == true) return false;
            // For "my open issues", AssignedTo must equal CurrentUserFullName exactly; a name that
            // differs only in case does not match.
            if (ShowMyOpenIssues && (issue.Closed == true || issue.AssignedTo != CurrentUserFullName))
                return false;

            // Fast return if filters are not set
            if (!ShowFilters) return true;

            // Each text test is a case-insensitive substring match in the current culture. For
            // example, the filter "crack" keeps the subject "Wall Crack". If the filter is set and
            // the field is null or empty, the issue is rejected.
            if (!string.IsNullOrEmpty(ModelFilter))
            {
                if (string.IsNullOrEmpty(issue.Model) ||
                    issue.Model.IndexOf(ModelFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }
            if (!string.IsNullOrEmpty(SubjectFilter))
            {
                if (string.IsNullOrEmpty(issue.Subject) ||
                    issue.Subject.IndexOf(SubjectFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }
            if (!string.IsNullOrEmpty(IdFilter))
            {
                if (string.IsNullOrEmpty(issue.ID) ||
                    issue.ID.IndexOf(IdFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }
            // Status is matched against the text the converter gives for the Closed value, not
            // against a stored status field.
            if (!string.IsNullOrEmpty(StatusFilter))
            {
                if (ClosedBoolToOpenClosedConverter.Convert(issue.Closed)
                        .IndexOf(StatusFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }
            if (!string.IsNullOrEmpty(CreatedByFilter))
            {
                if (string.IsNullOrEmpty(issue.CreatedBy) ||
                    issue.CreatedBy.IndexOf(CreatedByFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }
            // The date is matched against its short date string in the current culture, so a
            // partial date such as a month and year can match.
            if (!string.IsNullOrEmpty(CreatedOnFilter))
            {
                if (issue.DateCreated.ToShortDateString()
                        .IndexOf(CreatedOnFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }
            if (!string.IsNullOrEmpty(PriorityFilter))
            {
                if (string.IsNullOrEmpty(issue.Priority) ||
                    issue.Priority.IndexOf(PriorityFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }
            if (!string.IsNullOrEmpty(AssignedToFilter))
            {
                if (string.IsNullOrEmpty(issue.AssignedTo) ||
                    issue.AssignedTo.IndexOf(AssignedToFilter, StringComparison.CurrentCultureIgnoreCase) == -1)
                    return false;
            }

            return true;
        }

        #endregion

        public ObservableCollection<IssueViewModel> Issues { get; private set; }

        /// <summary>
        /// Also drives the spinner and the command states. ShowIssuesList is announced with it
        /// because that property is its inverse.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                if (_isLoading)
                {
                    // A forever-repeating spinner runs for as long as loading lasts.
                    CircularProgressCtrl.Spinner.RepeatBehavior = RepeatBehavior.Forever;
                }
                else
                {
                    // A RepeatBehavior of zero stops the spinner.
                    CircularProgressCtrl.Spinner.RepeatBehavior = new RepeatBehavior(0);
                }
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsLoading));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowIssuesList));
                // Marshalled through the dispatcher, so CanExecuteChanged is raised on the UI
                // thread whichever thread changes the flag.
                CurrentApp.Dispatcher.Invoke(new Action(() =>
                {
                    ReloadCmd.RaiseCanExecuteChanged();
                    CreateIssueCmd.RaiseCanExecuteChanged();
                }));
            }
        }

        public bool ShowIssuesList
        {
            get { return !IsLoading; }
        }

        /// <summary>
        /// The three counts use the whole Issues collection, not the filtered view, so filters do
        /// not change them.
        /// </summary>
        public int OpenedIssues
        {
            get { return Issues.Count(i => i.Closed == false); }
        }

        public int ClosedIssues
        {
            get { return Issues.Count(i => i.Closed == true); }
        }

        /// <summary>
        /// Counts issues whose Closed is not true and that are assigned to the current user, with
        /// the same exact name match as FilterItem.
        /// </summary>
        public int MyIssues
        {
            get { return Issues.Count(i => i.Closed != true && i.AssignedTo == CurrentUserFullName); }
        }

        /// <summary>
        /// Changing the class loads that class's issues, except while a load is running.
        /// </summary>
        public IssueClassViewModel SelectedClass
        {
            get { return _selectedClass; }
            set
            {
                if (_selectedClass == value) return;

                // While loading, the change is refused and the unchanged value is announced, so
                // the class selector goes back.
                if (IsLoading)
                {
                    OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SelectedClass));
                    return;
                }

                _selectedClass = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SelectedClass));
                CreateIssueCmd.RaiseCanExecuteChanged();
                ReloadIssues();
            }
        }

        /// <summary>
        /// Paging buttons are shown only when the view reports more than one page.
        /// </summary>
        public bool HasPages
        {
            get
            {
                return PagesCount > 1;
            }
        }

        public int PagesCount
        {
            get
            {
                if (DataGridCollection == null)
                    return 0;
                return DataGridCollection.PageCount;
            }
        }

        public string PageLabel
        {
            // Formats the localized page label with PageIdx and PagesCount, for example page 2 of
            // 5. Before the first load both values are 0.
            get { return String.Format(LocalizedStrings.IssuesListViewModel_Page_0_of_1, PageIdx, PagesCount); }
        }

        /// <summary>
        /// The page index is 1-based: IssuesPrevPageCmd needs it above 1, and IssuesNextPageCmd
        /// needs it below PagesCount. It is 0 when no view exists.
        /// </summary>
        public int PageIdx
        {
            get
            {
                if (DataGridCollection == null)
                    return 0;
                return DataGridCollection.CurrentPageIdx;
            }
            set
            {
                // Setting the current value again does nothing, so Refresh runs only on a real
                // page change.
                if (DataGridCollection == null ||
                    DataGridCollection.CurrentPageIdx == value)
                    return;
                DataGridCollection.CurrentPageIdx = value;
                Refresh();
            }
        }

        /// <summary>
        /// Enabled only while a later page exists. The execute method does not check bounds itself,
        /// so it relies on this check.
        /// </summary>
        public bool IssuesNextPageCmdCanExecute(object parameter)
        {
            return PageIdx < PagesCount;
        }

        /// <summary>
        /// Moves one page forward and announces the new page and label. The filter does not need to
        /// run again for a page change.
        /// </summary>
        public void IssuesNextPageCmdExecute(object parameter)
        {
            if (DataGridCollection == null) return;
            DataGridCollection.CurrentPageIdx++;
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageIdx));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageLabel));
            IssuesPrevPageCmd.RaiseCanExecuteChanged();
            IssuesNextPageCmd.RaiseCanExecuteChanged();
        }

        public bool IssuesPrevPageCmdCanExecute(object parameter)
        {
            // Enabled from page 2 onward.
            return PageIdx > 1;
        }

        public void IssuesPrevPageCmdExecute(object parameter)
        {
            if (DataGridCollection == null) return;
            DataGridCollection.CurrentPageIdx--;
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageIdx));
            OnPropertyChanged(PropertySupport.ExtractPropertyName(() => PageLabel));
            IssuesPrevPageCmd.RaiseCanExecuteChanged();
            IssuesNextPageCmd.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Returns a disposable used around rebuilding the issue list. With a view it defers that
        /// view's refresh; before the first load it shows a wait cursor instead.
        /// </summary>
        private IDisposable GetCollectionRefresh()
        {
            if (DataGridCollection != null)
                return DataGridCollection.DeferRefresh();
            return new WaitCursor();
        }

        /// <summary>
        /// Creating an issue runs these steps in order: check that a class is selected, list the
        /// class's approved form definitions, let the user pick one, fetch the chosen definition
        /// again and check it is still approved, build the issue, pass it to the command observer,
        /// and open the editor.
        /// </summary>
        public void CreateIssueCmdExecute(object parameter)
        {
            Issue issue;
            try
            {
                if (_selectedClass == null)
                {
                    MsgProvider.LogMessage(LocalizedStrings.FailedCreatIssueNoCategorySelected, LogSeverity.Error, false, null);
                    MsgProvider.MsgBox(LocalizedStrings.FailedCreatIssueNoCategorySelected, LocalizedStrings.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Only approved definitions are offered, and the first approved one is preselected
                // in the dialog.
                var formDefs = _project.GetFormDefinitionByClass(_selectedClass.Object).Where(fd => fd.IsApproved).ToList();
                var defaultDef = formDefs.FirstOrDefault();

                if (defaultDef == null)
                {
                    MsgProvider.LogMessage(LocalizedStrings.NoApprovedFormsInProjectCategory, LogSeverity.Error, false, null);
                    MsgProvider.MsgBox(LocalizedStrings.NoApprovedFormsInProjectCategory, LocalizedStrings.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var formDefsVm = new FormDefinitionsVm { FormDefinitions = formDefs, SelectedFormDefinition = defaultDef };
                var selectFormDlg = new SelectFormDlg { FormDefinitionsVm = formDefsVm };

                // Let the user choose the form to create the issue with
                bool? dResult = selectFormDlg.ShowDialog();
                // Only an explicit false result cancels the creation.
                if (dResult == false)
                    return;

                // Update the form definition, so that the
                // possibly new version is used.
                var newDef = _project.RequestFormDefinitionInst(formDefsVm.SelectedFormDefinition.FormId);
                // A definition that has vanished or lost its approval resets the selected entry to
                // the returned instance, shows the error, and starts a full reload so the form
                // list is current again.
                if (newDef == null || !newDef.FormDefinition.IsApproved)
                {
                    formDefsVm.SelectedFormDefinition.ResetToInstance(newDef);
                    MsgProvider.LogMessage(LocalizedStrings.ChosenFormIsNotApprovedInProjectCategory, LogSeverity.Error, false, null);
                    MsgProvider.MsgBox(LocalizedStrings.ChosenFormIsNotApprovedInProjectCategory,
                        LocalizedStrings.Error,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    ReloadCmdExecute(null);
                    return;
                }
                defaultDef = formDefsVm.SelectedFormDefinition;

                // The issue is created with fixed initial subject and model texts, using the class
                // name and the confirmed form definition.
                issue = new Issue(_selectedClass.ClassName, defaultDef, "Subject 1", "Model 1", Project);
            }
            catch (Exception exc)
            {
                MsgProvider.LogMessage("", LogSeverity.Error, false, exc);
                MsgProvider.MsgBox(LocalizedStrings.IssuesListViewModel_CreateIssueCmdExecute_Failed_to_create_the_issue_,
                    LocalizedStrings.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // When an observer is registered, it gets the new issue first and can stop the
            // creation by returning false.
            if (ObservableCommand.Observer != null && !ObservableCommand.Observer.InitialiseParameter(CreateIssueCmd, issue))
                return;

            var newIssue = new IssueViewModel(issue, this) {IsNew = true};
            newIssue.EditIssue();
            // The list is reloaded only when the view model no longer marks the issue as new after
            // editing.
            if (!newIssue.IsNew)
            {
                ReloadCmdExecute(null);
            }
        }

        /// <summary>
        /// Needs a selected class and no load in progress; DoLoading, ReloadIssues and the
        /// SelectedClass setter raise CanExecuteChanged when these change.
        /// </summary>
        public bool CreateIssueCmdCanExecute(object parameter)
        {
            return !IsLoading && _selectedClass != null;
        }

        public bool SmallIcons
        {
            get { return !LargeIcons; }
        }

        public bool LargeIcons { get; set; }

        /// <summary>
        /// Refreshes the enabled state of the list commands and of every context-menu command of
        /// each loaded issue. Menu items without a command are skipped.
        /// </summary>
        public void UpdateCommandsAvailability()
        {
            ReloadCmd.RaiseCanExecuteChanged();
            CreateIssueCmd.RaiseCanExecuteChanged();
            Parallel.ForEach(Issues, issue => issue.ContextMenuItems
                .Where(itm => itm.ItemCommand != null)
                .ToList()
                .ForEach(itm => itm.ItemCommand.RaiseCanExecuteChanged()));
        }

        #region Control visibility related properties

        public bool ShowDetails
        {
            get { return _showDetails; }
            set
            {
                if (_showDetails == value) return;
                _showDetails = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => ShowDetails));
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => DetailsVisibility));
            }
        }

        /// <summary>
        /// Row details are collapsed while ShowDetails is off, and otherwise shown for the selected
        /// row only.
        /// </summary>
        public DataGridRowDetailsVisibilityMode DetailsVisibility
        {
            get
            {
                if (!ShowDetails)
                    return DataGridRowDetailsVisibilityMode.Collapsed;
                return DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
            }
        }

        public bool AttachmentsSelected { get; set; }
        public bool PropertiesSelected { get; set; }
        public bool CommentsSelected { get; set; }

        public IssueViewModel SelectedIssue
        {
            get { return _selectedIssue; }
            set
            {
                if (_selectedIssue == value) return;
                _selectedIssue = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => SelectedIssue));
            }
        }

        /// <summary>
        /// Starts with the localized text for no loaded project. The setter raises a change event
        /// on every assignment, even when the value is the same.
        /// </summary>
        private string _issuesWorkflowDescription = LocalizedStrings.NoProjectLoaded;
        public string IssuesWorkflowDescription 
        { 
            get
            {
                return _issuesWorkflowDescription;
            }
            set
            {
                _issuesWorkflowDescription = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IssuesWorkflowDescription));
            }
        }

        #endregion
    }
}
