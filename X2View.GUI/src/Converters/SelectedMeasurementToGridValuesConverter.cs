/*
 * Turns a measurement into one text per scaled value for a grid, in the order of ScaledValues,
 * joining each value and its unit with a space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
using X2View.Domain.Session;

namespace X2View.GUI.Converters
{
    public sealed class SelectedMeasurementToGridValuesConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null gives an empty list rather than null, so the grid shows no values.
            if(value == null)
                return new List<string>();
            
            IMeasurement measurement = (IMeasurement)value;
            var measurementValues = new List<string>();

            foreach (MeasurementValue mValue in measurement.ScaledValues)
            {
                // A missing value shows as three dashes before the unit, so a null value with unit
                // "mm" gives "--- mm".
                if (mValue.Value.HasValue)
                    measurementValues.Add(string.Concat(mValue.Value, " ", mValue.Unit));
                else
                    measurementValues.Add("--- " + mValue.Unit);
            }
            return measurementValues;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
