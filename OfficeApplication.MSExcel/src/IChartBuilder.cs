using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// Builds charts from data columns already written to a worksheet.
    /// </summary>
    public interface IChartBuilder
    {
        void CreateChart<T>(WorksheetWrapper worksheet, IList<ChartBuilderData<T>> timeLine, IList<ChartBuilderData<T>> valueAxisData, string chartTitle);

        void CreateScatterChart<T>(Workbook workbook, IList<ChartBuilderData<T>> times, IList<ChartBuilderData<T>> values, string title);
    }
}
