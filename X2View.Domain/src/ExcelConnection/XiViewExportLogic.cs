/*
 * Builds the spreadsheet row cells for a completed measurement in an Excel export, putting each
 * value and its unit in two adjacent columns whose offset depends on the sensor family. The
 * constructor fills a per-family table of column offsets. GetRowValues then works out the family
 * from the detector key and places each unscaled value, plus the CT temperature and pressure
 * parsed from metadata, at its column. It then appends a run of metadata cells starting at the
 * family's Metadata column. A remarks cell, when present, is also recorded in the inherited
 * CommentCells.
 */
namespace X2View.Domain.ExcelConnection
{
    using global::X2View.Domain.Session;
    using OfficeApplication.MSExcel;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    internal class XiViewExportLogic : ExcelExportLogic
    {
        /// <summary>
        /// These keys are both the outer keys of columnOrders and the prefixes or suffix that
        /// GetSensorType matches against the detector key; GetSensorType never returns dentKey, so
        /// it needs no table of its own.
        /// </summary>
        private const string rfKey = "Rf";

        private const string dentKey = "Dent";

        private const string ctKey = "Ct";

        private const string masKey = "Mas";

        private const string mamKey = "Mam";

        private const string lightKey = "Light";

        private const string surveyKey = "Survey";

        /// <summary>
        /// Same string as the Key of every *Metadata pair below, so AddMetadata finds the first
        /// metadata column through the normal table lookup.
        /// </summary>
        private const string metadataKey = "Metadata";

        /// <summary>
        /// Sensor family key to (measurement key to zero-based column offset from the row's start
        /// cell); every family that GetSensorType can return is added in the constructor, so the
        /// indexer lookups later never miss.
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, int>> columnOrders =
            new Dictionary<string, IDictionary<string, int>>();

        /// <summary>
        /// Each pair is a measurement key and the column for its value; the unit goes in the next
        /// column, which is why offsets in one family step by two.
        /// </summary>
        private readonly KeyValuePair<string, int> masTubeAmpereSeconds = new KeyValuePair<string, int>("TubeMas", 0);

        private readonly KeyValuePair<string, int> masTubeCurrent = new KeyValuePair<string, int>("TubeCurrent", 2);

        private readonly KeyValuePair<string, int> masTubeMasPerPulse = new KeyValuePair<string, int>("TubeMasPerPulse", 4);

        private readonly KeyValuePair<string, int> masExposureTime = new KeyValuePair<string, int>("ExposureTime", 6);

        private readonly KeyValuePair<string, int> masPulses = new KeyValuePair<string, int>("Pulses", 8);

        private readonly KeyValuePair<string, int> masMetadata = new KeyValuePair<string, int>("Metadata", 10);

        private readonly KeyValuePair<string, int> masPulseRate = new KeyValuePair<string, int>("PulseRate", 24);

        /// <summary>
        /// The Rf pairs are also reused for the Mam family, which takes all of them except total
        /// filtration.
        /// </summary>
        private readonly KeyValuePair<string, int> rfTubeVoltage = new KeyValuePair<string, int>("Kvp", 0);

        private readonly KeyValuePair<string, int> rfDose = new KeyValuePair<string, int>("Dose", 2);

        private readonly KeyValuePair<string, int> rfDoseRate = new KeyValuePair<string, int>("DoseRate", 4);

        private readonly KeyValuePair<string, int> rfExposureTime = new KeyValuePair<string, int>("ExposureTime", 6);

        private readonly KeyValuePair<string, int> rfPulses = new KeyValuePair<string, int>("Pulses", 8);

        private readonly KeyValuePair<string, int> rfPulseRate = new KeyValuePair<string, int>("PulseRate", 12);

        private readonly KeyValuePair<string, int> rfDosePerPulse = new KeyValuePair<string, int>("DosePerPulse", 14);

        private readonly KeyValuePair<string, int> rfHalfValueLayer = new KeyValuePair<string, int>("Hvl", 16);

        private readonly KeyValuePair<string, int> rfMetadata = new KeyValuePair<string, int>("Metadata", 20);

        private readonly KeyValuePair<string, int> rfTotalFiltration = new KeyValuePair<string, int>("Tf", 34);

        private readonly KeyValuePair<string, int> ctDoseRate = new KeyValuePair<string, int>("DoseRate", 18);

        private readonly KeyValuePair<string, int> ctExposureTime = new KeyValuePair<string, int>("ExposureTime", 20);

        private readonly KeyValuePair<string, int> ctDoseLengthProduct = new KeyValuePair<string, int>("DoseLengthProduct", 0);

        private readonly KeyValuePair<string, int> ctDose = new KeyValuePair<string, int>("Dose", 22);

        private readonly KeyValuePair<string, int> ctTemperature = new KeyValuePair<string, int>("Temperature", 2);

        private readonly KeyValuePair<string, int> ctPressure = new KeyValuePair<string, int>("Pressure", 4);

        private readonly KeyValuePair<string, int> ctMetadata = new KeyValuePair<string, int>("Metadata", 6);

        private readonly KeyValuePair<string, int> lightLuminance = new KeyValuePair<string, int>("Luminance", 4);

        private readonly KeyValuePair<string, int> lightIlluminance = new KeyValuePair<string, int>("Illuminance", 0);

        private readonly KeyValuePair<string, int> lightMetadata = new KeyValuePair<string, int>("Metadata", 10);

        private readonly KeyValuePair<string, int> surveyDoseRatePeak = new KeyValuePair<string, int>("DoseRatePeak", 2);

        private readonly KeyValuePair<string, int> surveyDoseRate = new KeyValuePair<string, int>("DoseRate", 4);

        private readonly KeyValuePair<string, int> surveyDose = new KeyValuePair<string, int>("Dose", 0);

        private readonly KeyValuePair<string, int> surveyMeanEnergy = new KeyValuePair<string, int>("MeanEnergy", 24);

        private readonly KeyValuePair<string, int> surveyExposureTime = new KeyValuePair<string, int>("ExposureTime", 6);

        private readonly KeyValuePair<string, int> surveyMetadata = new KeyValuePair<string, int>("Metadata", 8);

        /// <summary>
        /// Each Add* method uses Dictionary.Add, so calling one twice, or listing a key twice in
        /// one family, throws ArgumentException.
        /// </summary>
        public XiViewExportLogic()
        {
            this.AddMasColumnOrders();
            this.AddRfColumnOrders();
            this.AddMamColumnOrders();
            this.AddCtColumnOrders();
            this.AddLightColumnOrders();
            this.AddSurveyColumnOrders();
        }

        private void AddMasColumnOrders()
        {
            this.columnOrders.Add(masKey, new Dictionary<string, int>());
            this.columnOrders[masKey].Add(this.masTubeCurrent);
            this.columnOrders[masKey].Add(this.masTubeMasPerPulse);
            this.columnOrders[masKey].Add(this.masTubeAmpereSeconds);
            this.columnOrders[masKey].Add(this.masExposureTime);
            this.columnOrders[masKey].Add(this.masPulses);
            this.columnOrders[masKey].Add(this.masMetadata);
            this.columnOrders[masKey].Add(this.masPulseRate);
        }

        private void AddRfColumnOrders()
        {
            this.columnOrders.Add(rfKey, new Dictionary<string, int>());
            this.columnOrders[rfKey].Add(this.rfTubeVoltage);
            this.columnOrders[rfKey].Add(this.rfDose);
            this.columnOrders[rfKey].Add(this.rfDoseRate);
            this.columnOrders[rfKey].Add(this.rfExposureTime);
            this.columnOrders[rfKey].Add(this.rfPulses);
            this.columnOrders[rfKey].Add(this.rfPulseRate);
            this.columnOrders[rfKey].Add(this.rfDosePerPulse);
            this.columnOrders[rfKey].Add(this.rfHalfValueLayer);
            this.columnOrders[rfKey].Add(this.rfMetadata);
            this.columnOrders[rfKey].Add(this.rfTotalFiltration);
        }

        private void AddMamColumnOrders()
        {
            this.columnOrders.Add(mamKey, new Dictionary<string, int>());
            this.columnOrders[mamKey].Add(this.rfTubeVoltage);
            this.columnOrders[mamKey].Add(this.rfDose);
            this.columnOrders[mamKey].Add(this.rfDoseRate);
            this.columnOrders[mamKey].Add(this.rfExposureTime);
            this.columnOrders[mamKey].Add(this.rfPulses);
            this.columnOrders[mamKey].Add(this.rfPulseRate);
            this.columnOrders[mamKey].Add(this.rfDosePerPulse);
            this.columnOrders[mamKey].Add(this.rfMetadata);
            this.columnOrders[mamKey].Add(this.rfHalfValueLayer);
        }

        private void AddCtColumnOrders()
        {
            this.columnOrders.Add(ctKey, new Dictionary<string, int>());
            this.columnOrders[ctKey].Add(this.ctDose);
            this.columnOrders[ctKey].Add(this.ctTemperature);
            this.columnOrders[ctKey].Add(this.ctPressure);
            this.columnOrders[ctKey].Add(this.ctMetadata);
            this.columnOrders[ctKey].Add(this.ctDoseRate);
            this.columnOrders[ctKey].Add(this.ctExposureTime);
            this.columnOrders[ctKey].Add(this.ctDoseLengthProduct);
        }

        private void AddLightColumnOrders()
        {
            this.columnOrders.Add(lightKey, new Dictionary<string, int>());
            this.columnOrders[lightKey].Add(this.lightIlluminance);
            this.columnOrders[lightKey].Add(this.lightLuminance);
            this.columnOrders[lightKey].Add(this.lightMetadata);
        }

        private void AddSurveyColumnOrders()
        {
            this.columnOrders.Add(surveyKey, new Dictionary<string, int>());
            this.columnOrders[surveyKey].Add(this.surveyDose);
            this.columnOrders[surveyKey].Add(this.surveyDoseRatePeak);
            this.columnOrders[surveyKey].Add(this.surveyDoseRate);
            this.columnOrders[surveyKey].Add(this.surveyExposureTime);
            this.columnOrders[surveyKey].Add(this.surveyMeanEnergy);
            this.columnOrders[surveyKey].Add(this.surveyMetadata);
        }

        /// <summary>
        /// Gets the row values.
        /// </summary>
        /// <param name="measurement">The measurement.</param>
        /// <param name="cell">The cell.</param>
        /// <returns>List of rowvalues for the given measurement.</returns>
        protected override List<ICellDataFormat> GetRowValues(IMeasurement measurement, ExcelCell cell)
        {
            // An empty list is returned for any measurement whose Type is not Completed, so such
            // rows get no cells.
            var rowValues = new List<ICellDataFormat>();
            if (measurement.Type != MeasurementType.Completed)
            {
                return rowValues;
            }

            // Throws NotSupportedException for an unrecognised detector key before any cell is
            // built.
            var sensorType = GetSensorType(measurement);
            foreach (var item in measurement.UnscaledValues)
            {
                this.AddMeasurementData(item, sensorType, rowValues, cell);
            }

            // The CT metadata fields are parsed for every family; for non-CT sensors their keys
            // have no column, so AddMeasurementData skips them.
            foreach (var item in GetCtFieldsFromMetaData(measurement))
            {
                this.AddMeasurementData(item, sensorType, rowValues, cell);
            }

            this.AddMetadata(sensorType, rowValues, measurement, cell);

            return rowValues;
        }

        private static string GetSensorType(IMeasurement measurement)
        {
            // The order of checks decides ties: a key that starts with Rf and also ends with Mas
            // is treated as Rf, and Mas is matched on the suffix while the other families use the
            // prefix.
            var detector = measurement.DetectorKey;
            if (detector.StartsWith(rfKey))
            {
                return rfKey;
            }

            // Detector keys starting with Dent share the Rf column layout.
            if (detector.StartsWith(dentKey))
            {
                return rfKey;
            }

            if (detector.StartsWith(mamKey))
            {
                return mamKey;
            }

            if (detector.EndsWith(masKey))
            {
                return masKey;
            }

            if (detector.StartsWith(ctKey))
            {
                return ctKey;
            }

            if (detector.StartsWith(lightKey))
            {
                return lightKey;
            }

            if (detector.StartsWith(surveyKey))
            {
                return surveyKey;
            }

            throw new NotSupportedException("cannot define sensor type used for column orders");
        }

        private void AddMeasurementData(MeasurementValue item, string sensor, ICollection<ICellDataFormat> rowItems, ExcelCell startCell)
        {
            // An offset of -1 means the key has no column for this family, and nothing is written.
            var columnOffset = this.GetColumnOffset(sensor, item);
            if (columnOffset == -1)
            {
                return;
            }

            // Only for a Mas TubeCurrent value does this write an extra copy at columns 22 and 23,
            // on top of the normal cells at its table offset of 2 and 3.
            AddTubeCurrentColumnForMas(sensor, item, rowItems, startCell);
            // For CT, both value and unit come from ChangePrefixForDoseLengthProduct, called once
            // for each, with index 0 used as the value and index 1 as the unit; other families
            // write item.Value and item.Unit unchanged.
            rowItems.Add(new CellNumberFormat(startCell, columnOffset, 0, sensor == ctKey ? (decimal?)PrefixForDoseLengthProduct.ChangePrefixForDoseLengthProduct(item, this.ctDoseLengthProduct.Key)[0] : item.Value));
            rowItems.Add(new CellDataFormat(startCell, columnOffset + 1, 0, sensor == ctKey ? (string)PrefixForDoseLengthProduct.ChangePrefixForDoseLengthProduct(item, this.ctDoseLengthProduct.Key)[1] : item.Unit));
        }

        private int GetColumnOffset(string sensor, MeasurementValue item)
        {
            var columnOrdersKey = item.Key;
            // A survey DoseRate whose unit contains '^' is filed as the peak rate, so it lands at
            // column 2 rather than column 4.
            if ((item.Key == "DoseRate") && (sensor == surveyKey) && item.Unit.Contains("^"))
            {
                columnOrdersKey = "DoseRatePeak";
            }

            int columnOffset;
            if (this.columnOrders[sensor].TryGetValue(columnOrdersKey, out columnOffset))
            {
                return columnOffset;
            }

            // Keys missing from the family's table fall back to fixed columns for the three tube
            // keys; for example an Rf TubeCurrent goes to column 32. Mas never reaches this, since
            // its table already holds all three keys.
            if (columnOrdersKey.Equals("TubeCurrent"))
            {
                columnOffset = 32;
            }
            else if (columnOrdersKey.Equals("TubeMas"))
            {
                columnOffset = 18;
            }
            else if (columnOrdersKey.Equals("TubeMasPerPulse"))
            {
                columnOffset = 36;
            }
            else
            {
                columnOffset = -1;
            }

            return columnOffset;
        }

        private static void AddTubeCurrentColumnForMas(string sensor, MeasurementValue item, ICollection<ICellDataFormat> rowItems, ExcelCell startCell)
        {
            // Runs for every value but acts only on the TubeCurrent value of a Mas sensor.
            if (!sensor.Equals(masKey) || !item.Key.Equals("TubeCurrent"))
            {
                return;
            }

            rowItems.Add(new CellNumberFormat(startCell, 22, 0, item.Value));
            rowItems.Add(new CellDataFormat(startCell, 23, 0, item.Unit));
        }

        private void AddMetadata(string sensor, List<ICellDataFormat> rowValues, IMeasurement measurement, ExcelCell cell)
        {
            int columnNr;
            // A family without a Metadata entry gets no metadata cells; every family added in the
            // constructor has one.
            if (!this.columnOrders[sensor].TryGetValue(metadataKey, out columnNr))
            {
                return;
            }

            // columnNr is post-incremented so the cells fill consecutive columns. For Rf (start
            // 20) with three settings: number 20, serial numbers 21, date 22, time 23, settings 24
            // to 26, remarks 27.
            rowValues.Add(new CellDataFormat(cell, columnNr++, 0, string.Concat(measurement.Number)));
            rowValues.Add(new CellDataFormat(cell, columnNr++, 0, GetFormattedSerialNumbers(measurement)));
            // "d" and "T" give the short date and long time patterns of the current culture.
            rowValues.Add(new CellDataFormat(cell, columnNr++, 0, measurement.DateTime.ToString("d")));
            rowValues.Add(new CellDataFormat(cell, columnNr++, 0, measurement.DateTime.ToString("T")));
            // Each setting takes one column as "key:value", so the remarks column moves right by
            // one for every setting.
            foreach (var setting in measurement.Settings)
            {
                rowValues.Add(new CellDataFormat(cell, columnNr++, 0, setting.Key + ":" + setting.Value));
            }

            // When DisplayError is non-empty it comes first, followed by a line break and the
            // comment; otherwise the comment alone is used, and nothing is written if that is
            // empty.
            var remarks = string.IsNullOrEmpty(measurement.DisplayError) ? measurement.Comment : measurement.DisplayError + Environment.NewLine + measurement.Comment;
            if (string.IsNullOrEmpty(remarks))
            {
                return;
            }

            var comment = new CellDataFormat(cell, columnNr, 0, remarks);
            rowValues.Add(comment);
            // The recorded position is absolute (start column plus offset), unlike the relative
            // offsets used in the cell formats.
            this.CommentCells.Add(new ExcelCell(cell.Row, cell.Column + columnNr));
        }

        private static IEnumerable<MeasurementValue> GetCtFieldsFromMetaData(IMeasurement measurement)
        {
            var result = new List<MeasurementValue>();
            // A null device info, meaning the CT section was not found, yields an empty list.
            var deviceInfo = X2MetaDataParser.GetSensorDeviceInfo(ctKey, measurement.Metadata);
            if (deviceInfo == null)
            {
                return result;
            }

            // These field keys match the CT table entries Temperature (column 2) and Pressure
            // (column 4).
            CreateFieldFromMetaData("Temperature", deviceInfo.Temperature, result);
            CreateFieldFromMetaData("Pressure", deviceInfo.Pressure, result);
            return result;
        }

        protected static void CreateFieldFromMetaData(string fieldKey, Metadata metadata, List<MeasurementValue> values)
        {
            if (metadata == null)
            {
                return;
            }

            // The text must hold at least a number and a unit separated by a single space; any
            // parts after the second are ignored.
            var parts = metadata.Text.Split(' ');
            if (parts.Length < 2)
            {
                return;
            }

            decimal parsedValue;
            // A comma is turned into a dot before invariant parsing, so "21,5 °C" gives 21.5 with
            // unit "°C". Text that still fails to parse gives a null value, and the field is added
            // anyway.
            var decimalValue = decimal.TryParse(parts[0].Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out parsedValue) ? parsedValue : (decimal?)null;
            var unit = parts[1];
            values.Add(new MeasurementValue(metadata.Name, fieldKey, unit, decimalValue));
        }

        private static string GetFormattedSerialNumbers(IMeasurement measurement)
        {
            var baseUnitSerialNumber = string.Empty;
            string firstSensorSerialNumber;
            var baseUnit = X2MetaDataParser.BaseUnit(measurement.Metadata);
            if ((baseUnit != null) && (baseUnit.SerialNumber != null))
            {
                baseUnitSerialNumber = baseUnit.SerialNumber;
            }

            var sensors = X2MetaDataParser.Sensors(measurement.Metadata);
            if (sensors != null)
            {
                // SkipWhile drops only the leading devices whose serial is empty or equals the
                // base unit's serial. With base "A" and sensor serials "A", "", "B", "C", the
                // first remaining serial is "B".
                sensors = sensors
                    .SkipWhile(device => (device.SerialNumber == baseUnitSerialNumber) || string.IsNullOrEmpty(device.SerialNumber))
                    .ToList();
            }

            // When no other sensor serial is left, the base unit serial is repeated, giving "A /
            // A"; with no base unit at all the left side is empty.
            if ((sensors == null) || (sensors.Count == 0))
            {
                firstSensorSerialNumber = baseUnitSerialNumber;
            }
            else
            {
                firstSensorSerialNumber = sensors.First().SerialNumber;
            }

            return string.Format("{0} / {1}", baseUnitSerialNumber, firstSensorSerialNumber);
        }
    }
}
