/*
 * Turns an issue's closed flag into localized status text: null means draft, false open, true
 * closed, and any other value gives an empty string. The static Convert reuses the same mapping
 * outside bindings through one shared instance.
 */
using System;
using System.Windows.Data;
namespace IssuesPresentation
{
    public class ClosedBoolToOpenClosedConverter : IValueConverter
    {
        private static readonly ClosedBoolToOpenClosedConverter conv = new ClosedBoolToOpenClosedConverter();
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is null)
            {
                return LocalizedStrings.ClosedBoolToOpenClosedConverter_Convert_Draft;
            }
            if(value is bool isClosed)
            {
                return isClosed == false ? LocalizedStrings.ClosedBoolToOpenClosedConverter_Convert_Open : LocalizedStrings.ClosedBoolToOpenClosedConverter_Convert_Closed;
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static string Convert(bool? value)
        {
            // A null bool? boxes to null, so it takes the draft branch.
            return conv.Convert(value, null, null, null) as string ?? string.Empty;
        }
    }
}
