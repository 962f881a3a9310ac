/*
 * Builds the cells of one Excel row for a measurement: index, sensor names, date and time, a value
 * and unit pair for each panel layout key, the serial numbers, each setting, and an optional
 * comment. GetRowValues stores the measurement, start cell and panel layout in fields through
 * Setup, then calls the cell builders. Every builder advances the shared columnOffset, so the
 * order of the calls sets the column order. Destroy clears the fields afterwards, and the column
 * of the comment cell is also recorded in the inherited CommentCells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OfficeApplication.MSExcel;
using X2View.Language;
using X2View.Domain.Session;

namespace X2View.Domain.ExcelConnection
{
    /// <summary>
    /// This class is the business logic to send measurements to Excel.
    /// </summary>
    internal sealed class X2ViewExportLogic : ExcelExportLogic
    {
        /// <summary>
        /// Maps lowercase substrings of a detector key to display names; matching uses Contains, so
        /// one key can match several entries.
        /// </summary>
        private static readonly Dictionary<string, string> sensors = new Dictionary<string, string>
                          {
                              {"rf", "R/F"},
                              {"mam", "MAM"},
                              {"mas", "mAs"},
                              {"ct", "CT"},
                              {"light", "Light"},
                              {"survey", "Survey"}
                          };

        private PanelLayout layout;
        private IMeasurement measurement;
        private int columnOffset;

        protected override List<ICellDataFormat> GetRowValues(IMeasurement aMeasurement, ExcelCell atCell)
        {
            // If a later builder throws, Destroy is skipped and the fields keep this measurement's
            // state until the next Setup replaces it.
            Setup(aMeasurement, atCell);

            var values = new List<ICellDataFormat>();
            var usedSensors = GetUsedSensorsAsString(aMeasurement.DetectorKey);
            values.AddRange(GetIndexSensorDateCells(usedSensors));
            values.AddRange(GetMeasurementDataCells());
            values.AddRange(GetMeasurementSettingCells());

            Destroy();

            return values;
        }

        /// <summary>
        /// Example: "RF-MAS" is lowercased to "rf-mas", which contains "rf" and "mas", giving "R/F
        /// - mAs" with names joined in the dictionary's enumeration order. If nothing matches, the
        /// lowercased key itself is returned.
        /// </summary>
        private static string GetUsedSensorsAsString(string sensorKey)
        {
            string result = "";
            sensorKey = sensorKey.ToLower();
            foreach (string key in sensors.Keys)
            {
                if (sensorKey.Contains(key))
                {
                    result += (result.Length == 0) ? sensors[key] : " - " + sensors[key];
                }
            }

            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
            return sensorKey;
        }

        private void Setup(IMeasurement aMeasurement, ExcelCell atCell)
        {
            if (aMeasurement == null)
            {
                throw new ArgumentException("measurement");
            }
            if (atCell == null)
            {
                throw new ArgumentException("cell");
            }

            // The layout decides how many value columns follow, so without one the row cannot be
            // built and the export stops with a localized message.
            layout = GetPanelLayout(aMeasurement.DetectorKey);
            if (layout == null)
            {
                throw new ApplicationException(Strings.ExcelExport_NoPanelLayout);
            }

            measurement = aMeasurement;
            // cell is declared in the base class; Destroy sets it back to null.
            cell = atCell;
            columnOffset = 0;
        }

        private IEnumerable<ICellDataFormat> GetIndexSensorDateCells(string usedSensors)
        {
            var list = new List<ICellDataFormat>();
            var date = measurement.DateTime.Date.ToShortDateString();
            var time = measurement.DateTime.TimeOfDay.ToString();
            // Row offset 0 keeps every cell on the row of atCell; these four cells take columns 0
            // to 3 from that start.
            list.Add(new CellNumberFormat(cell, columnOffset++, 0, measurement.Number));
            list.Add(new CellDataFormat(cell, columnOffset++, 0, usedSensors));
            list.Add(new CellDataFormat(cell, columnOffset++, 0, date));
            list.Add(new CellDataFormat(cell, columnOffset++, 0, time));
            return list;
        }

        private IEnumerable<ICellDataFormat> GetMeasurementDataCells()
        {
            var list = new List<ICellDataFormat>();

            foreach (string layoutKey in layout.ExpandedKeys)
            {
                // Empty layout keys are skipped and take no columns.
                if (string.IsNullOrEmpty(layoutKey))
                {
                    continue;
                }

                MeasurementValue value = GetUnscaledValue(layoutKey);
                // A key with no matching value still takes two empty cells, so later columns stay
                // aligned with the layout.
                if (value == null)
                {
                    list.Add(new CellDataFormat(cell, columnOffset++, 0, string.Empty));
                    list.Add(new CellDataFormat(cell, columnOffset++, 0, string.Empty));
                }
                else
                {
                    list.Add(new CellNumberFormat(cell, columnOffset++, 0, value.Value));
                    list.Add(new CellDataFormat(cell, columnOffset++, 0, value.Unit));
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first unscaled value belonging to the key, or null when none does.
        /// </summary>
        private MeasurementValue GetUnscaledValue(string layoutKey)
        {
            foreach (MeasurementValue value in measurement.UnscaledValues)
            {
                if (value.IsBelongingToPanelLayoutKey(layoutKey))
                {
                    return value;
                }
            }
            return null;
        }

        private IEnumerable<ICellDataFormat> GetMeasurementSettingCells()
        {
            var cells = new List<ICellDataFormat>();
            // The serial column comes before the settings; for example device "100" and sensor
            // "200" give "100 / 200".
            cells.Add(new CellDataFormat(cell, columnOffset++, 0, GetFormattedSerialNo()));

            foreach (var setting in measurement.Settings)
            {
                cells.Add(new CellDataFormat(cell, columnOffset++, 0, setting.Key + ":" + setting.Value));
            }

            AddMeasurementComment(cells);

            return cells;
        }

        private void AddMeasurementComment(List<ICellDataFormat> cells)
        {
            // When there is an error text, it comes first, followed by the comment on a new line.
            string comment = string.IsNullOrEmpty(measurement.DisplayError) ?
                measurement.Comment :
                measurement.DisplayError + Environment.NewLine + measurement.Comment;

            // With neither text, no cell is added and columnOffset is left unchanged.
            if (string.IsNullOrEmpty(comment))
            {
                return;
            }

            // columnOffset is read here and only incremented in the next statement, so the comment
            // cell and its recorded position point at the same column.
            ICellDataFormat cellFormat = new CellDataFormat(cell, columnOffset, 0, comment);
            cells.Add(cellFormat);
            CommentCells.Add(new ExcelCell(cell.Row, cell.Column + columnOffset++));
        }

        private string GetFormattedSerialNo()
        {
            string deviceSerialNo = GetDeviceSerialNo();
            string sensorSerialNo = GetSensorSerialNo(deviceSerialNo);

            return string.Format("{0} / {1}", deviceSerialNo, sensorSerialNo);
        }

        private string GetDeviceSerialNo()
        {
            // Falls back to an empty string when there is no base unit or it has no serial number.
            DeviceInfo deviceInfo = X2MetaDataParser.BaseUnit(measurement.Metadata);
            if (deviceInfo != null && deviceInfo.SerialNumber != null)
            {
                return deviceInfo.SerialNumber;
            }
            return string.Empty;
        }

        private string GetSensorSerialNo(string defaultValue)
        {
            var sensors = X2MetaDataParser.Sensors(measurement.Metadata);
            if (sensors != null)
            {
                // SkipWhile drops only leading entries whose serial is empty or equal to the
                // device serial; for serials "A", "", "B" with device "A", "B" is returned.
                sensors = sensors.SkipWhile(device => device.SerialNumber == defaultValue || string.IsNullOrEmpty(device.SerialNumber)).ToList();
            }

            if (sensors == null || sensors.Count == 0)
            {
                // When no sensor is left, the device serial is repeated on both sides of the
                // slash.
                return defaultValue;
            }

            return sensors.First().SerialNumber;
        }

        /// <summary>
        /// Resets the per-row state so no reference to the measurement or cell is kept between
        /// calls.
        /// </summary>
        private void Destroy()
        {
            layout = null;
            cell = null;
            measurement = null;
            columnOffset = 0;
        }
    }
}
