using System;
using System.Collections;

namespace X2View.GUI.Utilities
{
    public static class Extensions
    {
        /// <summary>
        /// The last item, or null for an empty list.
        /// </summary>
        public static object GetLast(this IList list)
        {
            return list.Count == 0 ? null : list[list.Count - 1];
        }

        /// <summary>
        /// Rounds to the given number of significant digits, e.g. 1234.5 with 3 gives 1230 and
        /// 0.012345 with 3 gives 0.0123.
        /// </summary>
        public static decimal DecimalWithSignificantDigits(this double value, int digits)
        {
            if (value == 0) return 0;
            var decimals = digits - 1 - (int)Math.Floor(Math.Log10(Math.Abs(value)));
            if (decimals >= 0)
                return Math.Round((decimal)value, Math.Min(decimals, 28));
            var scale = (decimal)Math.Pow(10, -decimals);
            return Math.Round((decimal)value / scale) * scale;
        }
    }
}
