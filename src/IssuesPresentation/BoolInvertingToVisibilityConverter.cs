/*
 * Maps a nullable bool to Visibility in reverse: false shows the element, while true or null
 * collapses it, and a non-bool value fails the cast; only one-way binding is supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace IssuesPresentation
{
    public class BoolInvertingToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var bValue = (bool?) value;
            return (bValue == false) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
