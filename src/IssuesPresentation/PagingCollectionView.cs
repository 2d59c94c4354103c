/*
 * Presents a list of issue view models as a WPF collection view that shows one page at a time. A
 * private working list holds the items that pass the filter, in sort order. RefreshFilter rebuilds
 * that list from the original source, and OnGridSorting reorders it. Count and GetItemAt map the
 * current page onto the working list. Page, filter and sort changes call Refresh so that bound
 * controls re-read the page, unless OnGridSorting is told to skip it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Data;
using IssuesPresentation.Utils;

namespace IssuesPresentation
{
    public class PagingCollectionView : ListCollectionView
    {
        public SortDescription? SortInfo { get; private set; } 
        private readonly IList<IssueViewModel> _origList;
        /// <summary>
        /// Filtered and sorted working list that paging reads from, rather than the base view's own
        /// copy of the source.
        /// </summary>
        private IList<IssueViewModel> _innerList;
        private readonly int _itemsOnPage;
        /// <summary>
        /// One-based page index.
        /// </summary>
        private int _currentPageIdx = 1;
        public PagingCollectionView(IList<IssueViewModel> source, int itemsPerPage)
            : base(source.ToList())
        {
            _origList = source;
            _innerList = _origList.ToList();
            _itemsOnPage = itemsPerPage;
        }

        private int StartingItemIdx
        {
            get { return (CurrentPageIdx - 1) * _itemsOnPage; }
        }
        public int CurrentPageIdx
        {
            get { return _currentPageIdx; }
            set
            {
                if (_currentPageIdx == value)
                    return;

                // Out-of-range values re-enter the setter with a clamped value. For example, 0
                // becomes 1, and 7 becomes 5 when there are 5 pages.
                if (value < 1)
                    CurrentPageIdx = 1;
                else if (value > PageCount)
                    CurrentPageIdx = PageCount;
                else if (value <= PageCount && value > 0)
                {
                    _currentPageIdx = value;
                    Refresh();
                }
                    
                OnPropertyChanged(new PropertyChangedEventArgs(PropertySupport.ExtractPropertyName(() => CurrentPageIdx)));
            }
        }
        public override int Count
        {
            get
            {
                if(_innerList.Count() == 0)
                    return 0;

                // With 23 items at 10 per page, pages 1 and 2 report 10 and page 3 reports 23 % 10
                // = 3. A full last page gives a remainder of 0, which is replaced by the page
                // size.
                var rest = CurrentPageIdx < PageCount ? _itemsOnPage : _innerList.Count% _itemsOnPage;
                if (rest == 0)
                    rest = _itemsOnPage;
                return rest;
            }
        }
        public int PageCount
        {
            get
            {
                if (_innerList.Count() == 0)
                    return 1;
                // Ceiling division: 23 items at 10 per page gives (23 + 9) / 10 = 3. An empty list
                // still reports one page, so the page index stays valid.
                return (_innerList.Count() + _itemsOnPage - 1) / _itemsOnPage;
            }
     
        }

        public override Predicate<object> Filter
        {
            get { return base.Filter; }
            set
            {
                base.Filter = value;
                RefreshFilter();
            }
        }
        public override object GetItemAt(int idx)
        {
            // The grid index is taken modulo the page size and offset by the page start, so page
            // 3, index 2 gives 20 + 2 = 22. Indexes past the end fall back to the last item.
            var displayIdx = idx % _itemsOnPage;
            var actualIdx = StartingItemIdx + displayIdx;
            if (actualIdx >= _innerList.Count)
                actualIdx = _innerList.Count - 1;
            return _innerList[actualIdx];
        }
        public void OnGridSorting(string propName, bool isAsc, bool skipRefresh = false)
        {
            var properties = typeof(IssueViewModel).GetProperties();
            var property = properties.FirstOrDefault(p => p.Name == propName);
            if (null == property)
                return;

            // Unless the sort is on DateCreated itself, items are first ordered by DateCreated and
            // then by the chosen property, so DateCreated breaks ties. Descending reverses the
            // whole sequence, so ties also run newest first.
            var orderedThenSorted = _innerList.ToList().AsEnumerable();
            if (propName != PropertySupport.ExtractPropertyName<IssueViewModel, DateTime>(i => i.DateCreated))
                orderedThenSorted = _innerList.OrderBy(i =>i.DateCreated);

            orderedThenSorted = orderedThenSorted.OrderBy(i => property.GetValue(i));

            if(!isAsc)
                 orderedThenSorted = orderedThenSorted.Reverse();
            SortInfo = new SortDescription(propName, isAsc ? ListSortDirection.Ascending : ListSortDirection.Descending);
            _innerList = orderedThenSorted.ToList();
            if(!skipRefresh)
                Refresh();
        }

        public void RefreshFilter()
        {
            // Rebuilding from the original source drops the previous order, so the saved sort is
            // reapplied below.
            _innerList = _origList.Where(i => PassesFilter(i)).ToList();
            if (CurrentPageIdx > PageCount)
                CurrentPageIdx = PageCount;
            if (SortInfo.HasValue)
                OnGridSorting(SortInfo.Value.PropertyName, SortInfo.Value.Direction == ListSortDirection.Ascending, false);
            else
                Refresh();
        }

        public void RefreshSorting()
        {
            
            if (!SortInfo.HasValue)
                return;
            // A sort on DateCreated is not reapplied here.
            if (SortInfo.Value.PropertyName == PropertySupport.ExtractPropertyName<IssueViewModel, DateTime>(i => i.DateCreated))
                return;
                OnGridSorting(SortInfo.Value.PropertyName, SortInfo.Value.Direction == ListSortDirection.Ascending, false);
        }
        public override void Refresh()
        {
            base.Refresh();
        }
    }

    

}
