/*
 * Describes one chart column on a worksheet: a header cell at the given row and column, with the
 * values in the cells directly below it. Both parts are exposed as cell positions and as Excel
 * ranges fetched on demand.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Range=Microsoft.Office.Interop.Excel.Range;

namespace OfficeApplication.MSExcel
{
    public class ChartBuilderData<T>
    {
        private readonly WorksheetWrapper worksheet;
        private readonly T[] values;

        /// <summary>
        /// With row 1, column 2 and three values, the header sits at (1,2) and the data spans (2,2)
        /// to (4,2).
        /// </summary>
        public ChartBuilderData(WorksheetWrapper worksheet, string columnHeader, int row, int column, T[] values)
        {
            ColumnHeader = columnHeader;
            HeaderCell = new ExcelCell(row,column);
            DataColumnStart = new ExcelCell(row+1,column);
            DataColumnEnd = new ExcelCell(row+values.Length,column);
            this.values = values;
            this.worksheet = worksheet;
        }

        public string ColumnHeader { get; private set; }

        /// <summary>
        /// Returns a new list copied from the array on every read, so edits to the returned list do
        /// not reach the stored values.
        /// </summary>
        public IList<T> DataColumn
        {
            get
            {
                IList<T> valuesList = new List<T>();
                foreach (var value in values)
                {
                    valuesList.Add(value);
                }
                return valuesList;
            }
        }

        public ExcelCell HeaderCell { get; private set; }
       
        public ExcelCell DataColumnStart { get; private set; }

        public ExcelCell DataColumnEnd { get; private set; }

        /// <summary>
        /// Each read asks Excel for a new Range object through the wrapped worksheet.
        /// </summary>
        public Range HeaderRange
        {
            get { return worksheet.Worksheet.Range[HeaderCell.Name]; }
        }

        public Range DataColumnRange
        {
            get { return worksheet.Worksheet.Range[DataColumnStart.Name, DataColumnEnd.Name]; }
        }
    }
}
