/*
 * Inverted boolean-to-visibility converter: true collapses the element, while false, null or any
 * non-bool shows it. ConvertBack maps only Collapsed to true, so Hidden and Visible both give
 * false.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace DataMigration.Pages.Converter {
    class BooleanToVisibilityReverseConverter : System.Windows.Data.IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is bool && (bool)value)
                return Visibility.Collapsed;
            else
                return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is Visibility && (Visibility)value == Visibility.Collapsed)
                return true;
            else
                return false;
        }
    }
}
