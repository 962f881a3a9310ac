/*
 * Builds the column choices offered for a custom Excel export. Dynamic items come from the scaled
 * values of the given measurements, topped up with connected sensor units whose keys are not
 * already present. Static items are a fixed list whose keys all start with a shared prefix, which
 * is what IsStatic tests, and whose key strings CustomExportLogic compares against to pick what to
 * write. Items carry an immutable key and label, sort by ordinal label comparison and clone into a
 * new instance with the same pair.
 */
using System.Collections.Generic;
using System.Linq;
using X2View.Domain.Session;
using X2View.Language;

namespace X2View.Domain.ExcelConnection
{
    public class CustomExportItem : System.ICloneable
    {
        public CustomExportItem(string key, string label)
        {
            Key = key;
            Label = label;
        }

        public string Label { get; }

        public string Key { get; }

        /// <summary>
        /// Ordinal comparison sorts by character code, so "Zeta" comes before "alpha". The cast
        /// throws InvalidCastException for any other type, and a null argument throws
        /// NullReferenceException.
        /// </summary>
        public int SortCompareTo(object obj)
        {
            return string.CompareOrdinal(Label, ((CustomExportItem)obj).Label);
        }

        public object Clone()
        {
            return new CustomExportItem(Key, Label);
        }
    }

    public static class CustomExportItemHelpers
    {
        #region Custom dynamic fields

        /// <summary>
        /// Keys are deduplicated across all measurements, and the label from the first occurrence
        /// wins. For example, two measurements both carrying key "kV" yield one item. Connected
        /// sensor units are appended only for keys not already present, and a null dictionary adds
        /// nothing.
        /// </summary>
        public static List<CustomExportItem> CreateCustomExportDynamicItems(IEnumerable<IMeasurement> measurements, Dictionary<string, string> connectedSensorUnits)
        {
            var customExportItems = measurements.SelectMany(it => it.ScaledValues)
                .GroupBy(it => it.Key)
                .Select(it => it.First())
                .Select(it => new CustomExportItem(it.Key, it.Label)).ToList();
            if (connectedSensorUnits != null)
            {
                foreach (var connectedSensorUnit in connectedSensorUnits.Select(it =>new CustomExportItem (it.Key, it.Value)))
                {
                    if (!customExportItems.Any(it => it.Key == connectedSensorUnit.Key))
                    {
                        customExportItems.Add(connectedSensorUnit);
                    }
                }
            } 
            return customExportItems;
        }

        #endregion


        #region Custom static fields

        /// <summary>
        /// Each property builds its string on every access, but the result is always the same, so
        /// callers can rely on plain string equality.
        /// </summary>
        public static string EmptyColumnKey => CreateSaticKey("EmptyColumn");
        public static string SensorKey => CreateSaticKey("Sensor");
        public static string SettingsKey => CreateSaticKey("Settings");
        public static string CommentsKey => CreateSaticKey("Comments");
        public static string SerialnumberBaseUnitKey => CreateSaticKey("SerialnumberBaseUnit");
        public static string SerialnumberSensorKey => CreateSaticKey("SerialnumberSensor");
        public static string MeasurmentNumberKey => CreateSaticKey("MeasurementNumber");
        public static string MeasurementDateKey => CreateSaticKey("MeasurementDate");
        public static string MeasurementTimeKey => CreateSaticKey("MeasurementTime");
        public static string CalibrationDateKey => CreateSaticKey("CalibrationDate");
        /// <summary>
        /// A new list is returned on every call, so callers may reorder or change it without
        /// affecting later calls.
        /// </summary>
        public static List<CustomExportItem> CreateCustomExportStaticItems()
        {
            return new List<CustomExportItem>()
            {
                new CustomExportItem(EmptyColumnKey, Strings.CustomExportFormatEmptyColumn),
                new CustomExportItem(SensorKey, Strings.SensorType),
                new CustomExportItem(SettingsKey, Strings.Settings_WindowTitle),
                new CustomExportItem(CommentsKey, Strings.ExposuresGrid_Comment),
                new CustomExportItem(SerialnumberBaseUnitKey, Strings.CustomExportFormatSerialnumberBaseUnit),
                new CustomExportItem(SerialnumberSensorKey, Strings.CustomExportFormatSerialnumberSensor),
                new CustomExportItem(MeasurmentNumberKey, Strings.CustomExportFormatMeasurementNumber),
                new CustomExportItem(MeasurementDateKey, Strings.CustomExportFormatMeasurementDate),
                new CustomExportItem(MeasurementTimeKey, Strings.CustomExportFormatMeasurementTime),
                new CustomExportItem(CalibrationDateKey, Strings.CustomExportFormatCalibrationDate),
            };
        }

        private static string CreateSaticKey(string key)
        {
            // A key of "Sensor" becomes the shared prefix, an underscore, then "Sensor".
            return string.Format("{0}_{1}", myGenericStaticKey, key);
        }

        public static bool IsStatic(CustomExportItem customExportItem)
        {
            // Any key that starts with the shared prefix counts as static, including one that did
            // not come from CreateSaticKey.
            return customExportItem.Key.StartsWith(myGenericStaticKey);
        }

        private static string myGenericStaticKey = "7010CF70-9C02-41A9-8E65-1BF40FC37BA5";

        #endregion
    }
}
