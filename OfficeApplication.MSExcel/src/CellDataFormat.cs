/*
 * Places one text value at a cell found by adding fixed offsets to a base cell, and retries the
 * write while the worksheet raises COM errors.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// Writes one text into a cell offset from a base cell; a null text is written as empty.
    /// </summary>
    public class CellDataFormat : ICellDataFormat
    {
        private readonly int columnOffset;
        private readonly int rowOffset;

        public CellDataFormat(ExcelCell cell, int columnOffset, int rowOffset, string data)
        {
            Cell = cell;
            this.columnOffset = columnOffset;
            this.rowOffset = rowOffset;
            Data = data ?? string.Empty;
        }

        /// <summary>
        /// Recomputed on each read, so assigning Cell moves the target: base B3 (row 3, column 2)
        /// with column offset 1 and row offset 2 gives column 3, row 5, that is C5.
        /// </summary>
        public int Column
        {
            get { return Cell.Column + columnOffset; }
        }

        public int Row
        {
            get { return Cell.Row + rowOffset; }
        }

        public string Data { get; private set; }

        public ExcelCell Cell { get; set; }

        /// <summary>
        /// Retries on COM errors until retryTimeLimit milliseconds have passed, as CellNumberFormat.
        /// </summary>
        public void WriteData(Worksheet worksheet, int retryTimeLimit)
        {
            var timeAtStart = DateTime.UtcNow;
            while (true)
            {
                try
                {
                    // Cells is indexed row first, then column.
                    worksheet.Cells[Row, Column] = Data;
                    break;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Only COMException is retried, at once and with no pause, and other
                    // exceptions pass straight out; once the elapsed time exceeds the limit, the
                    // current error is rethrown.
                    if (DateTime.UtcNow.Subtract(timeAtStart).TotalMilliseconds > retryTimeLimit)
                    {
                        throw;
                    }
                }
            }
        }

        public override string ToString()
        {
            return string.Format("cell:{0} col,row:({1},{2}) offset:({3},{4}) data:{5} ",
                                 Cell, Column, Row, columnOffset, rowOffset, Data);
        }
    }
}
