/*
 * Maps true to Collapsed, and false, null or any non-bool value to Visible, so the bound element
 * shows only while the flag is not true. ConvertBack throws, so bindings must be one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Swan.IPCAS.Server.StartUpApp.Converter {
    public class BoolToVisibilityOps : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is bool flag && flag is true)
                return Visibility.Collapsed;
            return Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
