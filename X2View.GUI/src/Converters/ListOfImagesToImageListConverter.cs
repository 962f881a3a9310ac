/*
 * Adapts a binding value between a list of bitmap images and an ImageList. Any value that is not a
 * List<BitmapImage> becomes null before it is wrapped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using X2View.GUI.Views.Common;

namespace X2View.GUI.Converters
{
    public sealed class ListOfImagesToImageListConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return new ImageList(value as List<System.Windows.Media.Imaging.BitmapImage>);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The `as` cast passes a List<BitmapImage> straight back, and any other value,
            // including an ImageList that is not such a list, yields null.
            return value as List<System.Windows.Media.Imaging.BitmapImage>;
        }
    }
}
