/*
 * Writes one decimal value into a worksheet cell at an offset from a base cell. It first sets the
 * cell's number format so the cell shows exactly as many decimal places as the value's text has.
 * Writing runs under US culture and retries on COM errors until a time limit passes, then
 * rethrows.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    public class CellNumberFormat : ICellDataFormat
    {
        private readonly int columnOffset;
        private readonly decimal? data;
        private readonly int rowOffset;

        public CellNumberFormat(ExcelCell cell, int columnOffset, int rowOffset, decimal? data)
        {
            Cell = cell;
            this.columnOffset = columnOffset;
            this.rowOffset = rowOffset;
            this.data = data;
        }

        /// <summary>
        /// Recomputed on every read from Cell, so assigning a new Cell moves the target while the
        /// offsets stay fixed; e.g. a cell in column 3 with offset 2 gives column 5.
        /// </summary>
        public int Column
        {
            get { return Cell.Column + columnOffset; }
        }

        public int Row
        {
            get { return Cell.Row + rowOffset; }
        }

        public decimal? Data
        {
            get { return data; }
        }

        public ExcelCell Cell { get; set; }

        public void WriteData(Worksheet worksheet, int retryTimeLimit)
        {
            // US culture makes decimal ToString use "." as the separator, which GetNumberFormat
            // splits on.
            using (new ThreadCultureWrapper(ThreadCultureWrapper.UsCulture))
            {
                var timeAtStart = DateTime.UtcNow;
                // Loops until both writes succeed. A COMException is retried at once until more
                // than retryTimeLimit milliseconds have passed since the first try, and is then
                // rethrown.
                while (true)
                {
                    try
                    {
                        // A null Data gives an empty string, which gets the format "0".
                        var dataText = Data.ToString();
                        var newNumberFormat = GetNumberFormat(dataText);

                        ((Range) worksheet.Cells[Row, Column]).NumberFormat = newNumberFormat;
                        worksheet.Cells[Row, Column] = dataText;
                        break;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        if (DateTime.UtcNow.Subtract(timeAtStart).TotalMilliseconds > retryTimeLimit)
                        {
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds "0" plus one "0" per digit after the point: "12.345" gives "0.000", and 1.50m
        /// (decimal keeps its scale) prints "1.50" and gives "0.00"; text with no point gives "0".
        /// </summary>
        private static string GetNumberFormat(string value)
        {
            var format = "0";
            if (value.Contains("."))
            {
                format += ".";
                var decimalDigits = value.Split(".".ToCharArray());
                for (var i = 0; i < decimalDigits[1].Length; i++)
                {
                    format += "0";
                }
            }
            return format;
        }

        public override string ToString()
        {
            return string.Format("cell:{0} col,row:({1},{2}) offset:({3},{4}) data:{5} ",
                                 Cell, Column, Row, columnOffset, rowOffset, data);
        }
    }
}
