/*
 * A WPF binding converter that negates a bool. Any non-bool value, including null, converts to
 * true. ConvertBack throws, so only one-way bindings work.
 */
using System;
using System.Windows.Data;

namespace Swan.IPCAS.Server.StartUpApp.Converter {
    public class BoolToOpsConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            if (value is not bool flag)
                return true;

            return !flag;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotImplementedException();
        }
    }
}
