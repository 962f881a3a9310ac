/*
 * Turns one measurement into the cells of one row for a custom Excel export. The columns follow
 * the order of the selected keys. Each static key writes one text cell. Every other key is looked
 * up among the measurement's unscaled values and writes a number cell, plus a unit cell when units
 * go in their own columns. myColumnOffset is instance state reset at the start of every row and
 * advanced once per cell, so column positions depend only on key order. The private helpers read
 * the base unit and sensor details from the measurement metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OfficeApplication.MSExcel;
using X2Sdk.Constants;
using X2View.Domain.Session;

namespace X2View.Domain.ExcelConnection
{
    class CustomExportLogic : ExcelExportLogic
    {
        /// <summary>
        /// The order of this sequence is the column order of every exported row.
        /// </summary>
        private readonly IEnumerable<String> myCustomToExportKeys;
        private readonly UnitsExcelExport myUnitsExcelExport;
        private int myColumnOffset;

        /// <summary>
        /// The unit mode must be chosen up front because it decides whether dynamic keys take one
        /// column or two.
        /// </summary>
        public CustomExportLogic(IEnumerable<String> columnsToExportKeys, UnitsExcelExport unitsExcelExport):this()
        {
            if (columnsToExportKeys == null)
            {
                throw new ArgumentException("columnsToExportKeys missing");
            }
            if (unitsExcelExport == UnitsExcelExport.NoSelected)
            {
                throw new ArgumentException("UnitsExcelExport.NoSelected");
            }
            myUnitsExcelExport = unitsExcelExport;
            myCustomToExportKeys = columnsToExportKeys;
        }

        private CustomExportLogic()
        {
        }

        protected override List<ICellDataFormat> GetRowValues(IMeasurement measurement, ExcelCell cell)
        {
            myColumnOffset = 0;
            var rowValues = new List<ICellDataFormat>();
            // Only the private constructor leaves the keys null, and in that case every row comes
            // out empty.
            if (myCustomToExportKeys == null)
            {
                return rowValues;
            }

            foreach (var customToExportKey in myCustomToExportKeys)
            {
                // Static keys are matched by string equality with the helper keys; any key that
                // matches none of them falls through to the dynamic lookup.
                if (customToExportKey == CustomExportItemHelpers.EmptyColumnKey)
                {
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, string.Empty));
                }
                else if (customToExportKey == CustomExportItemHelpers.SensorKey)
                {
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, measurement.DetectorName));
                }
                else if (customToExportKey == CustomExportItemHelpers.SettingsKey)
                {
                    // Settings {Mode: A, Range: High} become "Mode: A; Range: High".
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, string.Join("; ", measurement.Settings.Select(it => string.Format("{0}: {1}", it.Key, it.Value)))));
                }
                else if (customToExportKey == CustomExportItemHelpers.CommentsKey)
                {
                    // A display error, when present, goes on its own line above the comment.
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, string.IsNullOrEmpty(measurement.DisplayError) ? measurement.Comment : measurement.DisplayError + Environment.NewLine+ measurement.Comment));
                }
                else if (customToExportKey == CustomExportItemHelpers.SerialnumberBaseUnitKey)
                {
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, GetDeviceSerialNo(measurement)));
                }
                else if (customToExportKey == CustomExportItemHelpers.SerialnumberSensorKey)
                {
                    // The base unit serial is passed as the default, so a sensor serial that
                    // differs from it is preferred; if no such sensor exists, the base unit serial
                    // is repeated.
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, GetSensorSerialNo(measurement, GetDeviceSerialNo(measurement))));
                }
                else if (customToExportKey == CustomExportItemHelpers.MeasurmentNumberKey)
                {
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, measurement.Number.ToString()));
                }
                else if (customToExportKey == CustomExportItemHelpers.MeasurementDateKey)
                {
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, measurement.DateTime.ToShortDateString()));
                }
                else if (customToExportKey == CustomExportItemHelpers.MeasurementTimeKey)
                {
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, measurement.DateTime.ToShortTimeString()));
                }
                else if (customToExportKey == CustomExportItemHelpers.CalibrationDateKey)
                {
                    rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, GetSensorCalibrationDate(measurement)));
                }
                else // dynamic measurement value
                {
                    var measurementValue =
                        measurement.UnscaledValues.FirstOrDefault(it => it.Key == customToExportKey);
                    // A missing value still fills its one or two columns, so later columns stay
                    // aligned with rows that do have the value.
                    if (measurementValue == null)
                    {
                        rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, string.Empty));
                        if (myUnitsExcelExport == UnitsExcelExport.UnitsInColumns)
                        {
                            rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, string.Empty));
                        }
                    }
                    else
                    {
                        // For detectors whose key starts with the CT prefix, value and unit come
                        // from the dose-length-product conversion as elements 0 and 1; other keys
                        // on such detectors pass through that call unchanged.
                        rowValues.Add(new CellNumberFormat(cell, myColumnOffset++, 0,
                            measurement.DetectorKey.StartsWith(DeviceConstants.KeyCt) ? (decimal?)PrefixForDoseLengthProduct.ChangePrefixForDoseLengthProduct(measurementValue)[0] : measurementValue.Value));
                        if (myUnitsExcelExport == UnitsExcelExport.UnitsInColumns)
                        {
                            rowValues.Add(new CellDataFormat(cell, myColumnOffset++, 0, measurement.DetectorKey.StartsWith(DeviceConstants.KeyCt) ? (string)PrefixForDoseLengthProduct.ChangePrefixForDoseLengthProduct(measurementValue)[1] : measurementValue.Unit));
                        }
                    }
                    
                }
            }
            return rowValues;
        }

        private static string GetDeviceSerialNo(IMeasurement measurement)
        {
            DeviceInfo baseUnit = X2MetaDataParser.BaseUnit(measurement.Metadata);
            // A missing base unit or serial gives an empty cell instead of null.
            return baseUnit?.SerialNumber ?? string.Empty;
        }

        private static string GetSensorSerialNo(IMeasurement measurement, string defaultValue)
        {
            DeviceInfo sensor = null;
            var sensors = X2MetaDataParser.Sensors(measurement.Metadata);
            if (sensors != null)
            {
                // This picks the first sensor whose serial is not the default, skipping an entry
                // that only repeats the base unit serial.
                sensor = sensors.FirstOrDefault(it => it.SerialNumber != defaultValue);
            }
            return sensor == null ? defaultValue : sensor.SerialNumber;
        }

        private static string GetSensorCalibrationDate(IMeasurement measurement)
        {
            var sensors = X2MetaDataParser.Sensors(measurement.Metadata);
            // All sensors' calibration dates are joined with "; ", and a null sensor list gives an
            // empty cell.
            return sensors == null ? string.Empty :
                string.Join("; ", sensors.Select(it => it.CalibrationDate));
        }
    }
}
