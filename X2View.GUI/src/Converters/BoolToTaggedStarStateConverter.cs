/*
 * Maps a bool to a tagged star button's state and back: true gives Selected and false NotSelected,
 * while Header converts back to false.
 */
using System;
using System.Windows.Data;
using X2View.GUI.Views.MeasurementView;

namespace X2View.GUI.Converters
{
    public sealed class BoolToTaggedStarStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value throws on the cast.
            return (bool)value ? TaggedButton.StateEnum.Selected : TaggedButton.StateEnum.NotSelected;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return ((TaggedButton.StateEnum)value == TaggedButton.StateEnum.Selected);
        }
    }
}
