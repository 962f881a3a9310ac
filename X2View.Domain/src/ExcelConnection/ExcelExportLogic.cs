/*
 * Writes measurement results as rows into the selected Excel worksheet and, separately, builds
 * chart sheets from measurement waveforms. SetExportData must run before Export: it resets state,
 * removes duplicate measurements, sorts them, computes each measurement's cells through
 * GetRowValues into ExportContent, and sets ExportArea. Export then writes completed measurements
 * row by row, records which measurement sits on each row, and formats date, time, hidden and
 * comment columns afterwards. Chart export picks a free sheet name, writes a title and then X and
 * Y data columns, with the shared chartDatacol counter deciding where each column lands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using OfficeApplication.MSExcel;
using X2View.Domain.Session;
using X2View.Language;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace X2View.Domain.ExcelConnection
{
	abstract partial class ExcelExportLogic : IExcelExportLogic
	{
		/// <summary>
		/// Spans from the start cell to the last measurement row and the widest column used; it is
		/// null between Reset and the end of Process, and then the range helpers return null so
		/// ContainsDataCells, Unmerge and ClearContents do nothing.
		/// </summary>
		public ExcelArea ExportArea { get; private set; }

		/// <summary>
		/// Gives false when there is no export area or no selected worksheet.
		/// </summary>
		public bool ContainsDataCells() {
			var range = GetAreaRange(ExportArea);
			return range != null && SpreadsheetModel.SelectedApplicationWrapper.ContainsDataCells(range);
		}

		public void Unmerge()
		{
            var range = GetAreaRange(ExportArea);
		    if (range == null) return;
            range.UnMerge();
		}

        #region Formatting
	    private void FormatExportRange() {

	        // GetHiddenColumns dereferences the area range without a null check, so this early
	        // return has to come first.
	        if (GetAreaRange(ExportArea) == null) return;

			var hiddenColumns = GetHiddenColumns();
			foreach(var col in hiddenColumns)
				col.Hidden = true;

            FormatCommentColumns();
		}

		/// <summary>
		/// Hidden comes back from interop as object, hence the cast; whole columns are collected so
		/// the caller can set Hidden on them.
		/// </summary>
		private IEnumerable<Range> GetHiddenColumns() {
			var result = new List<Range>();
			foreach(Range col in GetAreaRange(ExportArea).Columns) {
				if ((bool)col.EntireColumn.Hidden)
					result.Add(col.EntireColumn);
			}
			return result;
		}
		
		/// <summary>
		/// Every cell in CommentCells gets wrapped text and a whole-column width of
		/// commentColWidth, so a column holding several comment cells just receives the same width
		/// repeatedly.
		/// </summary>
		private void FormatCommentColumns()
        {
            foreach (var cell in CommentCells)
            {
		        var range = GetCellRange(cell);
				range.WrapText = true; 
				range.EntireColumn.ColumnWidth = commentColWidth;
            }
        }

	    /// <summary>
	    /// Passing the same name twice gives a single-cell range; without a selected worksheet the
	    /// result is null.
	    /// </summary>
	    private static Range GetCellRange(ExcelCell cell) {
	        return SpreadsheetModel.SelectedWorksheetWrapper.Worksheet == null ? null : SpreadsheetModel.SelectedWorksheetWrapper.Worksheet.Range[cell.Name, cell.Name];
	    }

	    /// <summary>
	    /// Returns null when there is no area or no selected worksheet, otherwise the rectangle
	    /// from StartCell to StopCell.
	    /// </summary>
	    private static Range GetAreaRange(ExcelArea excelArea) {
	        if (excelArea == null)
	            return null;

	        return SpreadsheetModel.SelectedWorksheetWrapper.Worksheet == null ? null : SpreadsheetModel.SelectedWorksheetWrapper.Worksheet.Range[excelArea.StartCell.Name, excelArea.StopCell.Name];
	    }

	    #endregion
      
		public void ClearContents() {
            var range = GetAreaRange(ExportArea);
		    if (range != null) range.ClearContents();
		}

		/// <summary>
		/// Measured in Excel ColumnWidth units, that is, character widths.
		/// </summary>
		private const int commentColWidth = 50;

        /// <summary>
        /// Keyed by worksheet row, so any row that was never exported gives null.
        /// </summary>
        public IMeasurement GetExportHistoryAt(ExcelCell cell) {
			return exportHistory.ContainsKey(cell.Row) ? exportHistory[cell.Row] : null;
			}

		public void ClearExportHistory() {
			exportHistory.Clear();
		}

		ObservableCollection<PanelLayout> panelLayouts;
		/// <summary>
		/// Maps a worksheet row to the last measurement written there; Reset leaves it alone, so
		/// entries from earlier exports persist until ClearExportHistory.
		/// </summary>
		readonly IDictionary<int,IMeasurement> exportHistory;
        /// <summary>
        /// Set by Process and read by Export; it is null after Reset.
        /// </summary>
        IEnumerable<IMeasurement> sortedMeasurements;

        #region Graph logic

        /// <summary>
        /// Does nothing when there are no waveforms. Example: Number 3 with DetectorName "X2 Sensor
        /// A" gives the base name "3. A".
        /// </summary>
        public void ExportX2DataAndGraph(IMeasurement measurement, IChartBuilder graphType) {
            if (measurement.Waveforms.Count <= 0)
				return;

            var basicSheetName = GetBasicSheetName(measurement);
			// The data sheet name and the chart title are versioned independently, each getting a
			// " (n)" suffix only when its own candidate already exists.
			var sheet = SetupChartSheet(GetSheetName(basicSheetName, false));
			var chartTitle = GetSheetName(basicSheetName, true);
			WriteChartTitle(chartTitle, sheet);
			ExportGraphData(measurement, graphType, chartTitle, sheet);
		}

        /// <summary>
        /// If "3. A Chart" already exists this returns "3. A Chart (2)", or "(3)" when that name is
        /// taken too.
        /// </summary>
        static string GetSheetName(string baseName, bool isChart) {
			var candidateName = string.Format("{0} {1}", baseName, isChart ? Strings.Chart : Strings.Chart_Data);
			return ExistSheetName(candidateName) ? GetVersionedName(candidateName) : candidateName;
		}

        static string GetBasicSheetName(IMeasurement measurement) {
			var detNum = measurement.Number;
			var detType = GetSensorType(measurement.DetectorName);
			return string.Format("{0}. {1}", detNum, detType);
		}

        /// <summary>
		/// To remove all potentialy chart naming related garbage characters from detector name 
		/// </summary>
        static string GetSensorType(string sensorName) {
			// Removes the characters Excel forbids in sheet names along with the listed words and
			// spaces; replacement runs in order, so "X2 Sensor A" becomes "A".
			foreach (var garbage in new[] { "X2", "Sensor", ":", "\\", "/", "?", "*", "[", "]", " " })
				sensorName = sensorName.Replace(garbage, string.Empty);
			return sensorName;
		}

		static WorksheetWrapper SetupChartSheet(string sheetName) {
            // Reuses a sheet that already has this name, otherwise creates one.
            return  SpreadsheetModel.SelectedWorkbookWrapper.GetWorksheetWrapper(sheetName) ?? CreateChartSheet(sheetName);
		}

        static WorksheetWrapper CreateChartSheet(string chartSheetName) {
	        var sheets = SpreadsheetModel.SelectedApplicationWrapper.ActiveWorkbook.Workbook.Sheets;
            // Passing the last sheet as the After argument appends the new worksheet at the end of
            // the workbook.
            var newSheet = (Microsoft.Office.Interop.Excel.Worksheet)sheets.Add(Type.Missing, sheets[sheets.Count], Type.Missing, Microsoft.Office.Interop.Excel.XlSheetType.xlWorksheet);
	        // The COM references are released, and the wrapper is then looked up by name, so the
	        // rename has to happen before newSheet is released.
	        System.Runtime.InteropServices.Marshal.ReleaseComObject(sheets);
			newSheet.Name = chartSheetName;
	        System.Runtime.InteropServices.Marshal.ReleaseComObject(newSheet);
			return SpreadsheetModel.SelectedWorkbookWrapper.GetWorksheetWrapper(chartSheetName);
		}

        /// <summary>
        /// Tries "(2)", "(3)" and so on until ExistSheetName reports the name as unused.
        /// </summary>
        static string GetVersionedName(string sheetName) {
			var versionNo = 2;
			string result = null;
			while (versionNo < int.MaxValue)
			{
				result = string.Format("{0} ({1})", sheetName, versionNo++);
				if (!ExistSheetName(result))
					break;
			}
			return result;
		}

		/// <summary>
		/// Excel sheet names ignore case, so "data" counts as clashing with "Data".
		/// </summary>
		static bool ExistSheetName(string sheetName) {
			var lowerSheetName = sheetName.ToLower();
			foreach (var sheet in SpreadsheetModel.SelectedWorkbookWrapper.WorksheetWrappers)
				if (sheet.Name.ToLower().Equals(lowerSheetName, StringComparison.CurrentCultureIgnoreCase))
					return true;
			return false;
		}
        
        /// <summary>
        /// chartDatacol is advanced both before and after the title is written. On a fresh instance
        /// that means 0→1, the title goes in row 1 column 1, and the counter is left at 2, where
        /// GetDataTypes puts the X column.
        /// </summary>
        void WriteChartTitle(string title, WorksheetWrapper sheet) {
			chartDatacol++;
			var titleCell = new ExcelCell(1, chartDatacol);
			new CellDataFormat(titleCell, 0, 0, title).WriteData(sheet.Worksheet, 1000);
            sheet.Worksheet.Range[titleCell.Name].EntireColumn.AutoFit();
			chartDatacol++;
		}

        /// <summary>
        /// GetDataTypes has to run first: it reads chartDatacol, and GetDataValues then advances it
        /// for each Y column.
        /// </summary>
        void ExportGraphData(IMeasurement measurement, IChartBuilder graphType, string title, WorksheetWrapper sheet) {
            var dataTypes = GetDataTypes(measurement, sheet);
            var dataValues = GetDataValues(measurement, sheet);
			SpreadsheetWrapper.ExportDataAndGraph(sheet, dataTypes, dataValues, graphType, title, true);
		}

        IList<ChartBuilderData<float>> GetDataTypes(IMeasurement measurement, WorksheetWrapper sheet) {
            IList<ChartBuilderData<float>> data = new List<ChartBuilderData<float>>();
            var xLabel = Strings.SpreadsheetController_XLabelForChart;
            // The X axis comes from the waveform lasting longest in time, resampled to the highest
            // sample rate. Example: 100 samples at 50 Hz with a maximum of 200 Hz gives
            // ceil(100·4) = 400 points.
            var maxSampleRate = measurement.Waveforms.Max(it => it.SampleRate);
            var longestWaveform = LongestWaveformInTime(measurement);
            var xSamples = InterpolateIfNedded(longestWaveform, maxSampleRate, longestWaveform.XSamples);
            data.Add(new ChartBuilderData<float>(sheet, xLabel, chartDatarow, chartDatacol, xSamples));
			return data;
		}

        IList<ChartBuilderData<float>> GetDataValues(IMeasurement measurement, WorksheetWrapper sheet)
        {
            {
                var maxSampleRate = measurement.Waveforms.Max(it => it.SampleRate);
                var longestWaveform = LongestWaveformInTime(measurement);
                var maxTime = WaveformTime(longestWaveform);

                IList<ChartBuilderData<float>> data = new List<ChartBuilderData<float>>();
                foreach (var waveform in measurement.Waveforms)
                {
                    var header = waveform.Label + " [" + waveform.Unit + "]";
                    float[] ySamples;
                    // Three cases. A waveform as long as the longest one (within 1e-6) gets the
                    // same resampling as the X axis, so the lengths match. A shorter, slower one
                    // is interpolated up to its end time. Anything else is used unchanged.
                    if (Math.Abs(WaveformTime(waveform) - maxTime) < 1e-06)
                    {
                        // this waveform has maximum amout of samples, so no interpolatin is needed
                        ySamples = InterpolateIfNedded(waveform, maxSampleRate, waveform.YSamples);
                    }
                    else if (waveform.SampleRate < maxSampleRate)
                    {
                        // finding best matching x value
                        var xSamples = InterpolateIfNedded(longestWaveform, maxSampleRate, longestWaveform.XSamples);
                        // Example: X values 0, 0.1 … 1.0 and a waveform ending at 0.42; the
                        // nearest X is 0.4 at index 4, so it is interpolated to 5 samples.
                        var time = waveform.XSamples.Last();
                        var bestMatchingValue = xSamples.Aggregate((x, y) => Math.Abs(x - time) < Math.Abs(y - time) ? x : y);
                        var maxWaveformSamples = xSamples.ToList().IndexOf(bestMatchingValue) + 1;

                        ySamples = Waveform.Interpolate(maxWaveformSamples, waveform.YSamples);
                    }
                    else
                    {
                        // Waveform with maximum sample rate
                        ySamples = waveform.YSamples;
                    }
                    // Pre-increment puts each Y column to the right of the X column and of the
                    // previous Y column.
                    data.Add(new ChartBuilderData<float>(sheet, header, chartDatarow, ++chartDatacol, ySamples));
                }
                return data;
            }
        }

        /// <summary>
        /// Compares last X samples; on equal values the earlier waveform wins. It expects at least
        /// one waveform.
        /// </summary>
        static Waveform LongestWaveformInTime(IMeasurement measurement) {
			var retIndex = 0;
			for (var i = 1; i < measurement.Waveforms.Count; i++)
			    if (measurement.Waveforms[i].XSamples.Last() > measurement.Waveforms[retIndex].XSamples.Last())
			        retIndex = i;
			return measurement.Waveforms[retIndex];
		}

        static float WaveformTime(Waveform waveform) {
			return waveform.XSamples.Max(it => it);
		}

        /// <summary>
        /// Interpolates only when the waveform's rate is below maxSampleRate, scaling its count by
        /// maxSampleRate / SampleRate and rounding up.
        /// </summary>
        static float[] InterpolateIfNedded(Waveform waveform, float maxSampleRate, float[] samples) {
			return waveform.SampleRate < maxSampleRate
					   ? Waveform.Interpolate((int)Math.Ceiling(waveform.SampleCount * (maxSampleRate / waveform.SampleRate)), samples)
					   : samples;
		}

        #endregion
        #region Exporting data
		public void SetExportData(ObservableCollection<PanelLayout> layouts, IMeasurement measurement, ExcelCell cell) {
			SetExportData(layouts, new List<IMeasurement> { measurement }, cell);
		}

		/// <summary>
		/// panelLayouts is stored before the argument checks, so it stays set even when one of them
		/// throws.
		/// </summary>
		public void SetExportData(ObservableCollection<PanelLayout> layouts, IEnumerable<IMeasurement> measurements, ExcelCell cell) {
			panelLayouts = layouts;
			if (measurements == null)
				throw new ArgumentNullException("measurements");
			if (cell == null)
				throw new ArgumentNullException("cell");
			Process(measurements, cell);
		}

		private void Process(IEnumerable<IMeasurement> measurements, ExcelCell cell) {
			Reset();

			var actCell = new ExcelCell(cell.Row, cell.Column);

            // Distinct relies on the measurements' equality; the order is by DateTime, then
            // Number.
            sortedMeasurements = Sort(measurements.Distinct()).ToList();
			var measCount = sortedMeasurements.Count();
			var startRow = actCell.Row;
			// Columns are counted from the start cell's column. maxColumn below therefore becomes
			// the highest column index any row uses, and starts at 1 so an empty row set still
			// gives a valid stop column.
			var startColumn = actCell.Column;
			// Example: start row 5 with 3 measurements gives stop row 7.
			var stopRow = startRow + measCount - 1;
			var maxColumn = 1;

			foreach (var measurement in sortedMeasurements) {
				var rowValues = GetRowValues(measurement, actCell);

				ExportContent.Add(measurement, rowValues);
				// For an empty row the returned maximum is Int32.MinValue, so maxColumn keeps its
				// value.
				var columnIndices = GetMinMaxColumnIndices(rowValues);
                maxColumn = Math.Max(maxColumn, columnIndices[1]);
				// Move is applied to a clone, so the cell already passed to GetRowValues stays as
				// it was.
				actCell = actCell.Clone();
				actCell.Move(0, 1);
			}
			var stopCell = new ExcelCell(stopRow, maxColumn);
			ExportArea = new ExcelArea(new ExcelCell(startRow, startColumn), stopCell);
		}

        public static IEnumerable<IMeasurement> Sort(IEnumerable<IMeasurement> measurements) {
            return measurements.OrderBy(m => m.DateTime).ThenBy(m => m.Number);
        }


		/// <summary>
        /// Export measurement results
        /// </summary>
        /// <returns>Number of exported measurements</returns>
		public int Export()
	    {
	        return Export(null);
	    }

        /// <summary>
        /// Only Completed measurements are written, on consecutive rows from the area start, so
        /// skipped ones leave no gap. Progress is relative to all prepared measurements: 2 done out
        /// of 8 reports 25. It returns the written count and skips formatting when that count is 0.
        /// </summary>
        public int Export(BackgroundWorker progressReporter)
		{
            var allCount = ExportContent.Count;
	        var exportedCount = 0;
	        var actCell = ExportArea.StartCell;

            foreach (var measurement in sortedMeasurements)
            {
                if (measurement.Type != MeasurementType.Completed)
                    continue;

                if (progressReporter != null)
                    progressReporter.ReportProgress((int)(100f * exportedCount / allCount));

                // Export data
                ExportRow(ExportContent[measurement], actCell);
                AddToExportHistory(measurement, actCell);
                // Next row, same start column.
                actCell = new ExcelCell(actCell.Row + 1, actCell.Column);

                exportedCount++;
            }

            if (exportedCount == 0)
                return 0;

            // Date and time cells are collected by CollectDateOrTimeCell while rows are written.
            // They can only be formatted after every row has been exported.
            SetCellFormatAsDateFor(dateCells);
            SetCellFormatAsTimeFor(timeCells);

			FormatExportRange();
		    return exportedCount;
		}

        /// <summary>
        /// Writes the whole row with a single Value2 assignment of a 1×n array covering the lowest
        /// to the highest used column. A COMException is rethrown as InvalidOperationException with
        /// a localized message.
        /// </summary>
        private static void ExportRow(IEnumerable<ICellDataFormat> rowData, ExcelCell cell)
        {
            try
            {
                var list = rowData as IList<ICellDataFormat> ?? rowData.ToList();
                var indices = GetMinMaxColumnIndices(list);
                var minColumnIndex = indices[0];
                var maxColumnIndex = indices[1];
                var rowObjectArray = GetRowObjectArray(list, minColumnIndex, maxColumnIndex);
                var excelArea = new ExcelArea(new ExcelCell(cell.Row, minColumnIndex), new ExcelCell(cell.Row, maxColumnIndex));

                var worksheet = SpreadsheetModel.SelectedWorksheetWrapper.Worksheet;
                // GetRowObjectArray has already run by this point, so date and time cells are
                // collected even when there is no worksheet.
                if (worksheet == null)
                    return;
                worksheet.Range[excelArea.Name].Value2 = rowObjectArray;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                //Happens when source file (xls) is open and readonly
                throw new InvalidOperationException(Strings.ExcelExport_ErrorReadOnlySheet);
            }
        }

        /// <summary>
        /// Returns {min, max}; for an empty input it returns {Int32.MaxValue, Int32.MinValue}.
        /// </summary>
        private static int[] GetMinMaxColumnIndices(IEnumerable<ICellDataFormat> rowData)
        {
            int minColumnIndex = Int32.MaxValue;
            int maxColumnIndex = Int32.MinValue;

            foreach (ICellDataFormat cellData in rowData)
            {
                int column = cellData.Column;
                minColumnIndex = Math.Min(column, minColumnIndex);
                maxColumnIndex = Math.Max(column, maxColumnIndex);
            }

            return new int[] { minColumnIndex, maxColumnIndex };
        }

		/// <summary>
		/// Example: cells in columns 2, 3 and 5 give a width of 4; column 4's slot stays "" and
		/// clears whatever that cell held before.
		/// </summary>
		private static object[,] GetRowObjectArray(IEnumerable<ICellDataFormat> rowData, int minColumnNo, int maxColumnNo)
		{
		    var array = new object[1, maxColumnNo - minColumnNo + 1];

		    //Reset all columns to prevent old values from staying in place
            for (int i = 0; i < array.Length; i++)
                array[0, i] = "";

		    foreach (var cellData in rowData)
                array[0, cellData.Column - minColumnNo] = GetCellDataObject(cellData);

		    return array;
		}

	    /// <summary>
	    /// Anything that is not a CellDataFormat is cast to CellNumberFormat and its Data written
	    /// as is; text is trimmed after the date and time check.
	    /// </summary>
	    private static object GetCellDataObject(ICellDataFormat data) {
            var cellDataFormat = data as CellDataFormat;
            if (cellDataFormat == null) 
                return ((CellNumberFormat)data).Data;

            CollectDateOrTimeCell(cellDataFormat);
            return cellDataFormat.Data.Trim();
	    }

        /// <summary>
        /// The formats must match exactly, and the date format is checked first. The target lists
        /// are static, since this static method fills them.
        /// </summary>
        private static void CollectDateOrTimeCell(CellDataFormat cellDataFormat) 
        {
	        DateTime date;
	        var isDate = DateTime.TryParseExact(cellDataFormat.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
	        var isTime = DateTime.TryParseExact(cellDataFormat.Data, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
            if (isDate)
            {
                dateCells.Add(cellDataFormat);
                return;
            }

            if (isTime)
            {
                timeCells.Add(cellDataFormat);
                return;
            }
        }

	    /// <summary>
	    /// Overwrites any earlier measurement recorded for the same row.
	    /// </summary>
	    void AddToExportHistory(IMeasurement measurement, ExcelCell cell) {
			if (!exportHistory.ContainsKey(cell.Row))
				exportHistory.Add(cell.Row, measurement);
			else
				exportHistory[cell.Row] = measurement;
		}
		/// <summary>
		/// Clears per-export state but leaves exportHistory and chartDatacol untouched.
		/// </summary>
		void Reset() {
            sortedMeasurements = null;
			dateCells = new List<ICellDataFormat>();
            timeCells = new List<ICellDataFormat>();
            ExportArea = null;
		    ExportContent = new Dictionary<IMeasurement, List<ICellDataFormat>>();
		    CommentCells = new List<ExcelCell>();
		}

        /// <summary>
        /// A failure on one date cell is ignored and the rest are still formatted;
        /// SetCellFormatAsTimeFor has no such catch, so an exception there propagates out of
        /// Export.
        /// </summary>
        private static void SetCellFormatAsDateFor(IEnumerable<ICellDataFormat> cells) {
            foreach (var dateCell in cells) {
                try {
                    var cell = new ExcelCell(dateCell.Row, dateCell.Column);
                    var excelRange = SpreadsheetModel.SelectedWorksheetWrapper.GetRange(cell);
                    if (excelRange == null) continue;
                    excelRange.NumberFormat = "yyyy-MM-dd";
                }
                catch (Exception) { }
            }
        }

		private static void SetCellFormatAsTimeFor(IEnumerable<ICellDataFormat> cells) {
            foreach (var timeCell in cells)
            {
                var cell = new ExcelCell(timeCell.Row, timeCell.Column);
                var excelRange = SpreadsheetModel.SelectedWorksheetWrapper.GetRange(cell);
                if (excelRange != null) excelRange.NumberFormat = "HH:mm:ss";
            }
		}
        #endregion Exporting data
        #region helpers
        /// <summary>
        /// Returns the first layout whose DetectorKey equals sensorKey, or null; panelLayouts is
        /// only set once SetExportData has run.
        /// </summary>
        protected PanelLayout GetPanelLayout(string sensorKey)
        {
            foreach (var panelLayout in panelLayouts)
                if (panelLayout.DetectorKey.Equals(sensorKey))
                    return panelLayout;
            return null;
        }

	    /// <summary>
	    /// Only CommentCells and exportHistory are created here; the other collections appear with
	    /// the first Reset.
	    /// </summary>
	    protected ExcelExportLogic()
	    {
	        CommentCells = new List<ExcelCell>();
	        exportHistory = new Dictionary<int, IMeasurement>();
	    }
        #endregion helpers
        /// <summary>
        /// Chart data starts in row 2 because row 1 holds the title.
        /// </summary>
        private const int chartDatarow = 2;
        /// <summary>
        /// Starts at 0 and is never reset, so further charts from the same instance are placed
        /// further to the right.
        /// </summary>
        private int chartDatacol;
    }
}
