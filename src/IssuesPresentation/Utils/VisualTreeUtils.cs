/*
 * Searches the WPF visual tree below an element, visiting VisualTreeHelper children in index order
 * and descending into a child before its later siblings. One pair of methods collects every match
 * of a type into a list; the other two return the first match, optionally requiring a Name.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace IssuesPresentation.Utils
{
    public static class VisualTreeUtils
    {
        /// <summary>
        /// Get all the visual children of the parent
        /// </summary>
        public static List<T> GetVisualChildCollection<T>(this DependencyObject parent) where T : Visual
        {
            var visualCollection = new List<T>();

            GetVisualChildCollection(parent, visualCollection);
            return visualCollection;
        }

        /// <summary>
        /// Appends to the caller's list; a child of type T is added and not searched further, so
        /// matches nested inside another match are not collected.
        /// </summary>
        public static void GetVisualChildCollection<T>(this DependencyObject parent, List<T> visualCollection) where T : Visual
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                {
                    visualCollection.Add(child as T);
                }
                else if (child != null)
                {
                    GetVisualChildCollection(child, visualCollection);
                }
            }
        }

        public static T GetChildOfType<T>(this DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                // The child itself is tested before its descendants, and the first hit ends the
                // whole search; null comes back when nothing matches.
                var result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// The first descendant of type T with the given name
        /// </summary>
        public static T GetControlChild<T>(this DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // An element of type T with a different name is still searched, since the named
                // element may sit inside it.
                var result = child is T element && element.Name == name ? element : GetControlChild<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }
    }
}
