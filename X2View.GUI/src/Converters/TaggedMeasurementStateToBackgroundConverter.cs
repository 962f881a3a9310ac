/*
 * Picks a star drawing brush for a tagged button from its state, looking the brush up as a
 * resource from an element. The first binding value is the state and the second is the element.
 */
using System;
using System.Windows.Data;
using X2View.GUI.Views.MeasurementView;
using System.Windows;
using System.Windows.Media;

namespace X2View.GUI.Converters
{
    public sealed class TaggedMeasurementStateToBackgroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // While the state binding has no value yet, null is returned so no brush is set.
            if (values[0] == DependencyProperty.UnsetValue)
                return null;
            return GetBrushByState((TaggedButton.StateEnum)values[0], values[1] as FrameworkElement);
        }

        public DrawingBrush GetBrushByState(TaggedButton.StateEnum state, FrameworkElement element)
        {
            switch (state)
            {
                case TaggedButton.StateEnum.NotSelected:
                    // FindResource searches upward from the element and throws if the key is
                    // missing. A resource of another type gives null.
                    return element.FindResource("starBrushNotSelected") as DrawingBrush;
                case TaggedButton.StateEnum.Selected:
                    return element.FindResource("starBrushSelected") as DrawingBrush;
                case TaggedButton.StateEnum.Header:
                    return element.FindResource("starBrushHeader") as DrawingBrush;
                default:
                    return null;

            }
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
