/*
 * Drives a live Excel instance through Interop to check the OfficeApplication.MSExcel wrappers and
 * helpers. The first test builds workbooks and sheets directly on the Application and wraps it. It
 * then changes the workbook under the wrapper to see which events the wrapper raises and how its
 * lists follow. The cell tests pin down how ExcelCell names columns past Z, how offsets move cells
 * and areas, and how cell formats write a value with a number format. The chart tests feed
 * ChartBuilderData columns to ScatterChartBuilder and inspect the charts and series it leaves in
 * the workbook.
 */
namespace X2View.Tests {
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using Microsoft.Office.Interop.Excel;
    using OfficeApplication.MSExcel;
    using Xunit;

    public class ExcelTests {
        [Fact]
        public void ApplicationWrapper_ListsWorkbooksAndSheets_AndFollowsTheirChanges() {
            var application = new Application();
            // Add gives Book1 with Sheet1. Excel's Worksheets.Add inserts before the active sheet,
            // which is why the expected sheet order puts Data ahead of Sheet1.
            var book = application.Workbooks.Add();
            ((Worksheet)book.Worksheets.Add()).Name = "Data";

            // The wrapper is built after the book and its sheets exist, so it must pick them up
            // from the Application's current state and not only from later events.
            var wrapper = new ApplicationWrapper(application);
            var bookWrapper = wrapper.WorkbookWrappers.Single();
            Assert.Equal("Book1", bookWrapper.Name);
            Assert.Same(bookWrapper, wrapper.ActiveWorkbook);
            Assert.Equal(new[] { "Data", "Sheet1" }, bookWrapper.WorksheetWrappers.Select(w => w.Name));
            Assert.Null(bookWrapper.GetWorksheetWrapper("Missing"));
            var data = bookWrapper.GetWorksheetWrapper("Data");
            // Clone yields an equal but separate wrapper, so equality compares the sheet wrapped
            // rather than the reference; two sheets of one book are unequal.
            Assert.Equal(data, data.Clone());
            Assert.NotEqual(data, bookWrapper.GetWorksheetWrapper("Sheet1"));

            var events = new List<string>();
            wrapper.WorkbookOpen += (s, e) => events.Add("open " + e.WorkbookWrapper.Name);
            // Close arguments carry only the workbook's name, not a wrapper.
            wrapper.WorkbookClose += (s, e) => events.Add("close " + e.WorkbookName);
            // The insert and rename arguments format as the workbook name followed by the sheet
            // name in brackets, e.g. Book1: [Sheet2].
            bookWrapper.WorksheetInsert += (s, e) => events.Add("insert " + e);
            bookWrapper.WorksheetRename += (s, e) => events.Add("rename " + e);
            // A sheet added without a name gets Excel's next default name, Sheet2, which the
            // insert event reports before the rename to Renamed.
            var sheet = (Worksheet)book.Worksheets.Add();
            sheet.Name = "Renamed";
            ((Worksheet)book.Worksheets["Data"]).Activate();
            // Activating Data fires nothing the test listens to, so the expected list has no entry
            // for it; the new Book2 must already be wrapped when Count is read.
            var second = application.Workbooks.Add();
            Assert.Equal(2, wrapper.WorkbookWrappers.Count);
            second.Close();

            // The expected order follows the order of the actions.
            Assert.Equal(new[] { "insert Book1: [Sheet2]", "rename Book1: [Renamed]", "open Book2", "close Book2" }, events);
            // After Book2 closes, the wrapper drops it and keeps the original wrapper instance for
            // Book1.
            Assert.Equal(new[] { bookWrapper }, wrapper.WorkbookWrappers);
        }

        [Fact]
        public void CellFormats_WriteValueAndFormatToTheCellNamedByTheCellAndOffsets() {
            var sheet = (Worksheet)new Application().Workbooks.Add().Worksheets[1];
            var cell = new ExcelCell("B3");
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture uses a comma as decimal separator, so this shows the value is still
            // written with a period and that WriteData leaves the caller's culture as it found it.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try {
                // Offsets are added to the given cell, the first to the column and the second to
                // the row, so B3 with 2 and 1 writes to D4.
                new CellNumberFormat(cell, 2, 1, 12.340m).WriteData(sheet, 100);
                Assert.Equal("de-DE", Thread.CurrentThread.CurrentCulture.Name);
            } finally {
                // Restored in finally so that a failed assert does not leave later tests running
                // under German culture.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // 12.340m keeps three decimals, so the cell gets the text 12.340 and a format with
            // three zero places after the point.
            Assert.Equal("12.340", sheet.Range["D4"].Value2);
            Assert.Equal("0.000", sheet.Range["D4"].NumberFormat);

            // A null value clears the cell and falls back to the format 0.
            new CellNumberFormat(cell, 2, 1, null).WriteData(sheet, 100);
            Assert.Null(sheet.Range["D4"].Value2);
            Assert.Equal("0", sheet.Range["D4"].NumberFormat);

            var text = new CellDataFormat(cell, 1, 0, "Run 1");
            // Position is resolved in the constructor: column B (2) plus 1 gives 3, and row 3 plus
            // 0 stays 3, so the text lands in C3.
            Assert.Equal(3, text.Row);
            Assert.Equal(3, text.Column);
            text.WriteData(sheet, 100);
            Assert.Equal("Run 1", sheet.Range["C3"].Value2);
            // Null data is stored as an empty string.
            Assert.Equal(string.Empty, new CellDataFormat(cell, 0, 0, null).Data);
        }

        [Fact]
        public void ExcelCellAndArea_NameCellsAcrossColumnZ() {
            // Columns count in bijective base 26: 26 is Z, 27 is AA, 52 is AZ (1*26+26), 702 is ZZ
            // (26*26+26) and 703 is AAA (26*26+26+1).
            Assert.Equal("Z1", new ExcelCell(1, 26).Name);
            Assert.Equal("AA2", new ExcelCell(2, 27).Name);
            Assert.Equal("AZ3", new ExcelCell(3, 52).Name);
            Assert.Equal("ZZ4", new ExcelCell(4, 702).Name);
            Assert.Equal("AAA5", new ExcelCell(5, 703).Name);
            // Parsing ignores letter case: ab is 1*26+2 = 28.
            var parsed = new ExcelCell("ab12");
            Assert.Equal(12, parsed.Row);
            Assert.Equal(28, parsed.Column);
            // A null name yields A1, row 1 and column 1.
            Assert.Equal("A1", new ExcelCell((string)null).Name);

            var area = new ExcelArea(new ExcelCell(1, 26), new ExcelCell(3, 27));
            Assert.Equal("Z1:AA3", area.Name);
            // Move takes the column shift first and the row shift second, so Z1:AA3 moved by 1 and
            // 2 becomes AA3:AB5.
            area.Move(1, 2);
            Assert.Equal(new ExcelArea(new ExcelCell("AA3"), new ExcelCell("AB5")), area);

            var start = new ExcelCell(1, 1);
            // Clone gives an independent cell: moving the copy one row down leaves the original at
            // A1.
            var moved = start.Clone();
            moved.Move(0, 1);
            Assert.True(start != moved);
            Assert.Equal("A1", start.Name);

            var application = new Application();
            var sheet = (Worksheet)application.Workbooks.Add().Worksheets[1];
            sheet.Range["AA7"].Select();
            // An ExcelCell built from a Range takes that range's position, so the selected AA7
            // reads back as row 7, column 27.
            Assert.Equal(new ExcelCell(7, 27), new ExcelCell(application.ActiveCell));
        }

        [Fact]
        public void CreateScatterChart_AddsOneScatterChartWithBothSeries() {
            var book = new Application().Workbooks.Add();
            var data = new WorksheetWrapper((Worksheet)book.Worksheets[1]);
            // The two numbers after the header are row and column. With row 2, the series ranges
            // begin on row 3, as the asserts on Values and XValues show.
            var times = new List<ChartBuilderData<float>> { new ChartBuilderData<float>(data, "Time [ms]", 2, 1, new[] { 0f, 1f, 2f }) };
            var values = new List<ChartBuilderData<float>> {
                new ChartBuilderData<float>(data, "Dose [Gy]", 2, 2, new[] { 5f, 6f, 7f }),
                new ChartBuilderData<float>(data, "Rate [Gy/s]", 2, 3, new[] { 1f, 1f, 0f })
            };

            // SpreadsheetWrapper.ExportDataAndGraph writes the columns first and releases each
            // range with Marshal.ReleaseComObject, which refuses the stand-in's managed objects,
            // so the chart builder is called as ExportDataAndGraph calls it.
            new ScatterChartBuilder().CreateScatterChart(book, times, values, "1. RF Chart");

            // No chart sheet is added; the chart is embedded in a worksheet named after the title.
            Assert.Equal(0, book.Charts.Count);
            var charts = ((Worksheet)book.Worksheets["1. RF Chart"]).ChartObjects();
            var chart = charts.Item(1).Chart;
            Assert.Equal(1, charts.Count);
            Assert.Equal(XlChartType.xlXYScatterSmoothNoMarkers, chart.ChartType);
            Assert.Equal("1. RF Chart", chart.ChartTitle.Text);
            var series = ((SeriesCollection)chart.SeriesCollection()).Cast<Series>().ToList();
            Assert.Equal(new[] { "Dose [Gy]", "Rate [Gy/s]" }, series.Select(s => s.Name));
            // The first value series stays on the primary axis and the second goes to the
            // secondary axis, giving the two units their own scales.
            Assert.Equal(XlAxisGroup.xlPrimary, series[0].AxisGroup);
            Assert.Equal(XlAxisGroup.xlSecondary, series[1].AxisGroup);
            // The second series' values start at C3 (column 3), and its X values start at A3
            // (column 1, the time column).
            Assert.Equal(new ExcelCell("C3"), new ExcelCell((Range)series[1].Values));
            Assert.Equal(new ExcelCell("A3"), new ExcelCell((Range)series[1].XValues));
            // The time column's header becomes the category axis title.
            Assert.Equal("Time [ms]", ((Axis)chart.Axes(XlAxisType.xlCategory)).AxisTitle.Text);
        }

        [Fact]
        public void CreateChart_AddsOneChartPerValueColumn() {
            var book = new Application().Workbooks.Add();
            var data = new WorksheetWrapper((Worksheet)book.Worksheets[1]);
            var times = new List<ChartBuilderData<float>> { new ChartBuilderData<float>(data, "Time [ms]", 1, 1, new[] { 0f, 1f }) };
            var values = new List<ChartBuilderData<float>> {
                new ChartBuilderData<float>(data, "Dose [Gy]", 1, 2, new[] { 5f, 6f }),
                new ChartBuilderData<float>(data, "Rate [Gy/s]", 1, 3, new[] { 1f, 0f })
            };

            // CreateChart takes the data sheet's wrapper and builds one chart per value column on
            // a new sheet named by the title.
            new ScatterChartBuilder().CreateChart(data, times, values, "Run May");

            var charts = ((Worksheet)book.Worksheets["Run May"]).ChartObjects().Cast<ChartObject>().Select(o => o.Chart).ToList();
            // The expected names pair the header's first word with the title's last word: Dose
            // [Gy] and Run May give Dose May.
            Assert.Equal(new[] { "Dose May", "Rate May" }, charts.Select(c => c.Name));
            Assert.Equal(new[] { "Dose [Gy]", "Rate [Gy/s]" }, charts.Select(c => ((SeriesCollection)c.SeriesCollection()).Item(1).Name));
            // Each later chart is placed below the one before it.
            Assert.True(charts[1].ChartArea.Top > charts[0].ChartArea.Top);
            // The sheet holding the charts is left as the book's active sheet.
            Assert.Same((object)book.ActiveSheet, book.Worksheets["Run May"]);
        }
    }
}
