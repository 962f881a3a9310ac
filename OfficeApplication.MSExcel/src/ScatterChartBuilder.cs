/*
 * Builds smoothed-line scatter charts in Excel from worksheet column ranges and places them on a
 * newly added worksheet named after the title. CreateChart makes one chart per value column
 * plotted against the first time column, while CreateScatterChart plots pairs of value columns on
 * primary and secondary axes of shared charts. Each chart starts as its own chart sheet, gets its
 * series and titles, then Location moves it to the title worksheet and the returned chart is
 * positioned there. The title worksheet has to exist before Location is called, so the sheet is
 * added first.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    public class ScatterChartBuilder : IChartBuilder
    {
        public void CreateChart<T>(WorksheetWrapper worksheet, IList<ChartBuilderData<T>> timeLine, IList<ChartBuilderData<T>> valueAxisData, string chartTitle)
        {
            // The new sheet goes into the workbook that owns the given worksheet, and its name is
            // later the Location target.
            _Worksheet chartsSheet = (_Worksheet)((Workbook)worksheet.Worksheet.Parent).Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            chartsSheet.Name = chartTitle;

            var charts = new List<_Chart>();

            foreach (var data in valueAxisData)
            {
                _Chart chart = (_Chart)((Workbook)worksheet.Worksheet.Parent).Charts.Add(Type.Missing,
                                                                                         Type.Missing,
                                                                                         Type.Missing,
                                                                                         Type.Missing);


                chart.Visible = XlSheetVisibility.xlSheetVeryHidden;
                charts.Add(chart);

                // Returns activation to the title worksheet after the chart sheet has been added.
                chartsSheet.Activate();

                chart.Visible = XlSheetVisibility.xlSheetVeryHidden;

                var serialCollection = (SeriesCollection)chart.SeriesCollection(Type.Missing);
                // Items are 1-based, so deleting from the last one down keeps the remaining
                // indices valid.
                for (var i = serialCollection.Count; i > 0; i--)
                {
                    serialCollection.Item(i).Delete();
                }

                var series = serialCollection.NewSeries();
                series.Name = data.ColumnHeader;
                series.Values = data.DataColumnRange;
                // Every chart uses the first time column as X values, so timeLine must contain at
                // least one entry.
                series.XValues = timeLine[0].DataColumnRange;

                chart.ChartType = XlChartType.xlXYScatterSmoothNoMarkers;
                chart.PlotBy = XlRowCol.xlColumns;

                chart.HasTitle = true;
                chart.ChartTitle.Text = data.ColumnHeader;
                chart.HasLegend = true;

                var titleSections = chartTitle.Split(' ');
                // Chart name is the header text before any '[' plus the last word of the title,
                // e.g. "Speed [m/s]" with "Test Run A" gives "Speed A".
                chart.Name = (data.ColumnHeader.Split('[')[0]).Trim() + " " + titleSections[titleSections.Length - 1];

                var categoryAxis = (Axis)chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary);
                categoryAxis.HasTitle = true;
                categoryAxis.AxisTitle.Text = timeLine[0].ColumnHeader;

                var valueAxis = (Axis)chart.Axes(XlAxisType.xlValue, XlAxisGroup.xlPrimary);
                valueAxis.HasTitle = true;
                valueAxis.AxisTitle.Text = data.ColumnHeader;
            }

            // Reads charts[0], so valueAxisData must be non-empty; all charts share this left
            // offset of column width plus border weight.
            double widthInPoints = (double)chartsSheet.Columns.ColumnWidth + Convert.ToDouble(charts[0].ChartArea.Border.Weight.ToString());
            var rowsTop = (double)chartsSheet.Rows.Top;
            // The first chart starts one row height below the top of the rows.
            var top = rowsTop + (double)chartsSheet.Rows.RowHeight;

            foreach (var chart in charts)
            {
                _Chart newChart = chart.Location(XlChartLocation.xlLocationAutomatic, chartTitle);
                newChart.ChartArea.Left = widthInPoints;
                newChart.ChartArea.Top = top;
                // Each following chart sits one row height below the bottom of the previous one.
                top += newChart.ChartArea.Height + (double)chartsSheet.Rows.RowHeight;
            }
            chartsSheet.Activate();
        }

        public void CreateScatterChart<T>(Workbook workbook, IList<ChartBuilderData<T>> times, IList<ChartBuilderData<T>> values, string title)
        {
            var timeAxisHeader = times[0].ColumnHeader;
            Range timeValues = times[0].DataColumnRange;
            int chartIndex = 0;

            _Worksheet sheet = AddNewSheet(workbook, title);

            // Pairs index i with each j where i < j <= limit; for 4 values this gives
            // (0,3),(0,2),(0,1),(1,3),(1,2),(2,3), six charts, and for 1 value one chart with a
            // single series.
            var outerTraverseLimit = Math.Max(1, values.Count - 1);
            for (int i = 0; i < outerTraverseLimit; i++)
            {
                for (int j = outerTraverseLimit; j > i; j--)
                {
                    _Chart chart = AddNewChart(workbook);
                    SetChartTitle(chart, title);

                    // With zero values this loop never runs, so a chart with no series is still
                    // created and placed.
                    for (int k = 0; k < Math.Min(2, values.Count); k++)
                    {
                        // The first series of a pair uses the primary value axis and the second
                        // the secondary one, so columns with different scales stay readable.
                        var axisGroup = (k == 0) ? XlAxisGroup.xlPrimary : XlAxisGroup.xlSecondary;
                        int index = (k == 0) ? i : j;
                        var data = values[index];
                        var valueAxisHeader = data.ColumnHeader;

                        Series series = ((SeriesCollection)chart.SeriesCollection(Type.Missing)).NewSeries();
                        series.AxisGroup = axisGroup;
                        series.Name = valueAxisHeader;
                        series.Values = data.DataColumnRange;
                        series.XValues = timeValues;

                        // Assigned on each pass, so the name finally reflects the series on the
                        // secondary axis when a pair is plotted.
                        chart.Name = GetChartName(title, valueAxisHeader);

                        Axis categoryAxis = (Axis)chart.Axes(XlAxisType.xlCategory, XlAxisGroup.xlPrimary);
                        categoryAxis.HasTitle = true;
                        categoryAxis.AxisTitle.Text = timeAxisHeader;

                        Axis valueAxis = (Axis)chart.Axes(XlAxisType.xlValue, axisGroup);
                        valueAxis.HasTitle = true;
                        valueAxis.AxisTitle.Text = valueAxisHeader;
                    }

                    _Chart newChart = chart.Location(XlChartLocation.xlLocationAutomatic, title);
                    // The post-increment gives each chart its own vertical slot in creation order.
                    RelocateChart(newChart, chartIndex++);

                    sheet.Activate();
                }
            }
        }

        private static void SetChartTitle(_Chart chart, string title)
        {
            try
            {
                // The eighth ChartWizard argument is the chart title; a failure is only written to
                // the console so building continues.
                chart.ChartWizard(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, title, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception ex)
            {
                Console.WriteLine("chart title not supported by this version of Excel" + ex);
            }
        }

        private static _Worksheet AddNewSheet(_Workbook workbook, string title)
        {
            var chartsSheet = (_Worksheet)workbook.Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            chartsSheet.Name = title;
            return chartsSheet;
        }

        private static _Chart AddNewChart(_Workbook workbook)
        {
            _Chart chart = (_Chart)workbook.Charts.Add(Type.Missing,
                                                       Type.Missing,
                                                       Type.Missing,
                                                       Type.Missing);
            // Removes any series Excel pre-fills so the chart holds only what the caller adds.
            ClearSeries(chart);

            chart.HasLegend = true;
            chart.ChartType = XlChartType.xlXYScatterSmoothNoMarkers;
            return chart;
        }

        private static void ClearSeries(_Chart chart)
        {
            SeriesCollection serialCollection = (SeriesCollection)chart.SeriesCollection(Type.Missing);

            // With no series the loop below would not run anyway; this returns early.
            if (serialCollection.Count == 0)
            {
                return;
            }

            for (var i = serialCollection.Count; i > 0; i--)
            {
                serialCollection.Item(i).Delete();
            }
        }

        private static string GetChartName(string title, string columnHeader)
        {
            var titleSections = title.Split(' ');
            // The last space-separated word of the title; a title without spaces yields the whole
            // title.
            string period = titleSections[titleSections.Length - 1];
            // Text before the first '[' is trimmed, so a header without '[' is used whole.
            return (columnHeader.Split('[')[0]).Trim() + " " + period;
        }

        private static void RelocateChart(_Chart chart, int index)
        {
            try
            {
                chart.ChartArea.Left = 10;

                var chartGap = 15;
                var chartHeight = chart.ChartArea.Height;
                // Index 2 with a chart height of 200 gives 2 * (200 + 15) = 430, so Top becomes
                // 440.
                var offset = index * (chartHeight + chartGap);
                chart.ChartArea.Top = 10 + offset;
            }
            catch (Exception ex)
            {
                // A positioning failure is logged and the chart stays wherever Location put it.
                Console.Out.WriteLine("chart relocation not supported by this version of Excel" + ex);
            }
        }
    }
}
