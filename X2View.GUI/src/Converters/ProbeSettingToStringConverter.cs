/*
 * Turns a probe setting into display text for a binding, with numbers rewritten for the current
 * culture; a null or unmatched value gives an empty string.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using X2View.Domain.InstrumentCommunication;
using X2View.GUI.Utilities;

namespace X2View.GUI.Converters
{
    public sealed class ProbeSettingToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;
            // Exact types are compared, so a subclass of these settings falls through to the empty
            // string.
            if (value.GetType() == typeof(EnumSetting))
            {
                // If no entry's key equals the current value, the loop ends without a match.
                foreach (var setting in ((EnumSetting)value).Entries)
                    if (setting.Key.Equals(((EnumSetting)value).Value))
                        return CultureTranslator.ConvertStringWithNumbersToCurrentCulture(setting.Name);
            }
            else
            {
                if (value.GetType() == typeof(RangeSetting))
                {
                    return CultureTranslator.ConvertStringWithNumbersToCurrentCulture(Views.Settings.RangeSetting.FormatSettingsValue((RangeSetting)value));
                }
                else if (value.GetType() == typeof(BooleanSetting))
                {
                    // A boolean setting returns its raw value, not text.
                    return ((BooleanSetting)value).Value;
                }
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
