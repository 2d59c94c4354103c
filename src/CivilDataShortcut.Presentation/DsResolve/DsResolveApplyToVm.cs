/*
 * View model for the apply-to dialog. It holds the candidate rows and three selection modes (all,
 * unresolved, custom) that drive each row's IsItemSelected. The constructor marks every row
 * selected, which matches the initial IsAllSelected value of true. Each mode setter returns early
 * when the value is unchanged, so a repeated set raises no notification. Switching a mode off
 * leaves the row selections as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Linq;
using CivilDataShortcut.Presentation.Properties;
using PropertySupport = IssuesPresentation.Utils.PropertySupport;

namespace CivilDataShortcut.Presentation.DsResolve {
    public class DsResolveApplyToVm : PropertyObservable {

        public string WndTitle {get; set;}
        public string WndComment { get; set; }
        public List<DsResolveItemVm> Items { get; private set; }

        public DsResolveApplyToVm(List<DsResolveItemVm> items) {

            WndTitle = LocalizedStrings.DsResolveApplyTo_WndTitle;
            WndComment = LocalizedStrings.DsResolveApplyTo_WndComment;

            Items = items;
            foreach (var item in Items) {
                item.IsItemSelected = true;
            }
        }

        /// <summary>
        /// Starts true because the constructor has already selected every row.
        /// </summary>
        bool _IsAllSelected = true;
        public bool IsAllSelected {
            get {
                return _IsAllSelected;
            }
            set {

                if (value == _IsAllSelected) {
                    return;
                }

                _IsAllSelected = value;

                // Only turning the mode on changes rows. Turning it off keeps the current
                // selections.
                if (_IsAllSelected) {
                    foreach (var item in Items) {
                        item.IsItemSelected = true;
                    }
                }
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsAllSelected));
            }
        }

        bool _IsUnresolvedSelected;
        public bool IsUnresolvedSelected {
            get {
                return _IsUnresolvedSelected;
            }
            set {

                if (value == _IsUnresolvedSelected) {
                    return;
                }
                _IsUnresolvedSelected = value;

                if (_IsUnresolvedSelected) {
                    // This query is deferred, so each Contains call below re-runs the filter.
                    // Example: row A with an empty ResolvedPath and row B with a set ResolvedPath
                    // end with A selected and B cleared.
                    var unresolvedItems = Items.Where(i => string.IsNullOrEmpty(i.ResolvedPath));
                    foreach (var item in Items) {
                        item.IsItemSelected = unresolvedItems.Contains(item);
                    }
                }
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsUnresolvedSelected));
            }
        }

        bool _IsCustomSelected;
        public bool IsCustomSelected {
            get {
                return _IsCustomSelected;
            }
            set {
                if (value == _IsCustomSelected) {
                    return;
                }
                // Custom mode only records and notifies. The user picks the rows in the grid.
                _IsCustomSelected = value;
                OnPropertyChanged(PropertySupport.ExtractPropertyName(() => IsCustomSelected));
            }
        }

    }
}
