using System;
using System.Globalization;
using System.Windows.Data;

namespace X2View.GUI.Converters
{
    /// <summary>
    /// Shows a missing value as "---", like SelectedMeasurementToGridValuesConverter; any other
    /// value as its text.
    /// </summary>
    public sealed class NullToValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null ? "---" : System.Convert.ToString(value, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
