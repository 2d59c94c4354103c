/*
 * WPF converter that turns a bool into the localized create-new label for true or the existing
 * label for false. Any value that is not a bool, null included, shows as an empty string.
 * Converting back throws, so it supports one-way bindings only.
 */
using System;
using System.Windows.Data;
using CivilDataShortcut.Presentation.Properties;

namespace CivilDataShortcut.Presentation.DsResolve {
    public class IsCreateNewConverter : IValueConverter {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is bool) {
                return (bool)value ? LocalizedStrings.DsResolve_CreateNew : LocalizedStrings.DsResolve_Existing;
            } else {
                return "";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
