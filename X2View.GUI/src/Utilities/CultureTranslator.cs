using System.Globalization;
using System.Text.RegularExpressions;

namespace X2View.GUI.Utilities
{
    public static class CultureTranslator
    {
        /// <summary>
        /// Writes the decimal point between two digits with the current culture's separator, e.g.
        /// "0.5 mm" becomes "0,5 mm" in German.
        /// </summary>
        public static string ConvertStringWithNumbersToCurrentCulture(string text)
        {
            if (text == null) return null;
            return Regex.Replace(text, @"(?<=\d)\.(?=\d)", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        }
    }
}
