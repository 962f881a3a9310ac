// Stand-in for Excel's interop assembly (Microsoft.Office.Interop.Excel): a rectangle of cells of a
// worksheet, reading and writing the cells kept in memory by the stand-in Worksheet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    internal enum RangeKind
    {
        Cells,
        Rows,
        Columns
    }

    /// <summary>Rows and columns are 1-based and inclusive; enumerating gives cells, rows or columns.</summary>
    public class Range : IEnumerable
    {
        private readonly Worksheet worksheet;
        private readonly int row1, column1, row2, column2;
        private readonly RangeKind kind;

        internal Range(Worksheet worksheet, int row1, int column1, int row2, int column2, RangeKind kind)
        {
            this.worksheet = worksheet;
            this.row1 = row1;
            this.column1 = column1;
            this.row2 = row2;
            this.column2 = column2;
            this.kind = kind;
        }

        public Worksheet Worksheet
        {
            get { return worksheet; }
        }

        public int Row
        {
            get { return row1; }
        }

        public int Column
        {
            get { return column1; }
        }

        /// <summary>The cell at RowIndex, ColumnIndex counted from this range's top left cell; setting it sets its value.</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get { return CellAt(RowIndex, ColumnIndex); }
            set { CellAt(RowIndex, ColumnIndex).Value2 = value; }
        }

        /// <summary>One cell's value, or a 1-based [rows, columns] array; an array assigned fills the cells it covers.</summary>
        public object Value2
        {
            get
            {
                if (row1 == row2 && column1 == column2) return Value(row1, column1);
                var values = Array.CreateInstance(typeof(object), new[] {row2 - row1 + 1, column2 - column1 + 1}, new[] {1, 1});
                for (var r = row1; r <= row2; r++)
                    for (var c = column1; c <= column2; c++)
                        values.SetValue(Value(r, c), r - row1 + 1, c - column1 + 1);
                return values;
            }
            set
            {
                var values = value as Array;
                if (values == null || values.Rank != 2)
                {
                    ForEachCell(r => r.SetValue(value));
                    return;
                }
                // When the array is smaller than the range, the cells beyond it keep their values
                // here, whereas Excel fills them with #N/A; an array larger than the range is cut
                // to the range in both.
                var rows = Math.Min(row2 - row1 + 1, values.GetLength(0));
                var columns = Math.Min(column2 - column1 + 1, values.GetLength(1));
                for (var r = 0; r < rows; r++)
                    for (var c = 0; c < columns; c++)
                        SetValue(row1 + r, column1 + c, values.GetValue(values.GetLowerBound(0) + r, values.GetLowerBound(1) + c));
            }
        }

        public object NumberFormat
        {
            get { return Common(c => c.NumberFormat, "General"); }
            set { ForEachCell(r => worksheet.GetCell(r.row1, r.column1, true).NumberFormat = value); }
        }

        public object WrapText
        {
            get { return Common(c => (object) c.WrapText, false); }
            set { ForEachCell(r => worksheet.GetCell(r.row1, r.column1, true).WrapText = (bool) value); }
        }

        public Font Font
        {
            get { return new Font(this); }
        }

        public Range EntireColumn
        {
            get { return new Range(worksheet, 1, column1, Worksheet.MaxRows, column2, RangeKind.Columns); }
        }

        public Range EntireRow
        {
            get { return new Range(worksheet, row1, 1, row2, Worksheet.MaxColumns, RangeKind.Rows); }
        }

        public Range Columns
        {
            get { return new Range(worksheet, row1, column1, row2, column2, RangeKind.Columns); }
        }

        /// <summary>In characters; null when the columns differ.</summary>
        public object ColumnWidth
        {
            get
            {
                var width = worksheet.ColumnWidth(column1);
                for (var c = column1; c <= column2; c++)
                    if (worksheet.ColumnWidth(c) != width) return null;
                return width;
            }
            set
            {
                for (var c = column1; c <= column2; c++) worksheet.ColumnWidths[c] = Convert.ToDouble(value);
            }
        }

        public object RowHeight
        {
            // Always the standard height in this stub, whereas Excel reports the row's real
            // height, which can change with font, wrapping or hiding.
            get { return Worksheet.StandardHeight; }
        }

        /// <summary>Distance in points from the top of the sheet.</summary>
        public object Top
        {
            // Counts every row above at the standard height, hidden ones included, whereas Excel
            // adds up the rows' real heights.
            get { return (row1 - 1) * Worksheet.StandardHeight; }
        }

        /// <summary>Whole columns hide columns, whole rows hide rows.</summary>
        public object Hidden
        {
            get
            {
                return IsEntireColumn
                           ? Enumerable.Range(column1, column2 - column1 + 1).All(worksheet.HiddenColumns.Contains)
                           : Enumerable.Range(row1, row2 - row1 + 1).All(worksheet.HiddenRows.Contains);
            }
            // Excel refuses to set Hidden unless the range covers whole rows or whole columns;
            // this stub hides the range's rows for any range that is not whole columns.
            set
            {
                var hidden = (bool) value;
                var set = IsEntireColumn ? worksheet.HiddenColumns : worksheet.HiddenRows;
                var first = IsEntireColumn ? column1 : row1;
                var last = IsEntireColumn ? column2 : row2;
                for (var i = first; i <= last; i++)
                {
                    if (hidden) set.Add(i);
                    else set.Remove(i);
                }
            }
        }

        private bool IsEntireColumn
        {
            get { return row1 == 1 && row2 == Worksheet.MaxRows; }
        }

        /// <summary>Sets the columns' width to their longest text, or back to the standard width.</summary>
        public object AutoFit()
        {
            for (var c = column1; c <= column2; c++)
            {
                var column = c;
                // The width here is the character count of each value's text, whereas Excel
                // measures the text as it is drawn in the cells' fonts.
                var texts = worksheet.CellStore.Where(p => p.Key.Item2 == column && p.Value.Value2 != null)
                                     .Select(p => Convert.ToString(p.Value.Value2).Length).ToList();
                worksheet.ColumnWidths[c] = texts.Count == 0 ? Worksheet.StandardWidth : texts.Max();
            }
            return true;
        }

        public object ClearContents()
        {
            foreach (var cell in StoredCells()) cell.Value2 = null;
            return true;
        }

        /// <summary>The stand-in merges no cells, so there is nothing to unmerge.</summary>
        public void UnMerge()
        {
        }

        /// <summary>Makes the top left cell the active cell; fails, as in the host, on a sheet that is not active.</summary>
        public object Select()
        {
            if (!worksheet.IsActive) throw new COMException("Select method of Range class failed", unchecked((int) 0x800A03EC));
            worksheet.ActiveCell = new Range(worksheet, row1, column1, row1, column1, RangeKind.Cells);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            var parts = new List<Range>();
            if (kind == RangeKind.Rows)
                for (var r = row1; r <= row2; r++) parts.Add(new Range(worksheet, r, column1, r, column2, RangeKind.Rows));
            else if (kind == RangeKind.Columns)
                for (var c = column1; c <= column2; c++) parts.Add(new Range(worksheet, row1, c, row2, c, RangeKind.Columns));
            else
                ForEachCell(parts.Add);
            return parts.GetEnumerator();
        }

        internal IEnumerable<Cell> StoredCells()
        {
            return worksheet.CellStore.Where(p => p.Key.Item1 >= row1 && p.Key.Item1 <= row2 && p.Key.Item2 >= column1 && p.Key.Item2 <= column2)
                            .Select(p => p.Value).ToList();
        }

        /// <summary>An A1 address ("B3") or area ("A1:C4").</summary>
        internal static Range Parse(Worksheet worksheet, string address)
        {
            // Only plain A1 forms are read here; Excel also accepts $ signs, sheet-qualified
            // addresses and defined names, which this stub does not parse.
            var parts = address.Split(':');
            var range = ParseCell(worksheet, parts[0]);
            return parts.Length == 1 ? range : Span(range, ParseCell(worksheet, parts[1]));
        }

        internal static Range Span(Range first, Range second)
        {
            return new Range(first.worksheet, Math.Min(first.row1, second.row1), Math.Min(first.column1, second.column1),
                             Math.Max(first.row2, second.row2), Math.Max(first.column2, second.column2), RangeKind.Cells);
        }

        private static Range ParseCell(Worksheet worksheet, string address)
        {
            var letters = address.TakeWhile(char.IsLetter).ToArray();
            var column = letters.Aggregate(0, (sum, letter) => sum * 26 + char.ToUpperInvariant(letter) - 'A' + 1);
            var row = int.Parse(address.Substring(letters.Length));
            return new Range(worksheet, row, column, row, column, RangeKind.Cells);
        }

        private Range CellAt(object rowIndex, object columnIndex)
        {
            var row = row1 + Convert.ToInt32(rowIndex) - 1;
            var column = column1 + Convert.ToInt32(columnIndex) - 1;
            return new Range(worksheet, row, column, row, column, RangeKind.Cells);
        }

        private object Value(int row, int column)
        {
            var cell = worksheet.GetCell(row, column, false);
            return cell == null ? null : cell.Value2;
        }

        private void SetValue(object value)
        {
            SetValue(row1, column1, value);
        }

        /// <summary>An empty string leaves the cell empty, as in the host.</summary>
        private void SetValue(int row, int column, object value)
        {
            worksheet.GetCell(row, column, true).Value2 = "".Equals(value) ? null : value;
        }

        internal void ForEachCell(Action<Range> action)
        {
            for (var r = row1; r <= row2; r++)
                for (var c = column1; c <= column2; c++)
                    action(new Range(worksheet, r, c, r, c, RangeKind.Cells));
        }

        /// <summary>The cells' common value, or null when they differ.</summary>
        internal object Common(Func<Cell, object> property, object empty)
        {
            object result = null;
            var first = true;
            for (var r = row1; r <= row2; r++)
                for (var c = column1; c <= column2; c++)
                {
                    var cell = worksheet.GetCell(r, c, false);
                    var value = cell == null ? empty : property(cell);
                    if (first) result = value;
                    else if (!Equals(result, value)) return null;
                    first = false;
                }
            return result;
        }
    }

    public class Font
    {
        private readonly Range range;

        internal Font(Range range)
        {
            this.range = range;
        }

        public object Bold
        {
            get { return range.Common(c => (object) c.Bold, false); }
            set
            {
                range.ForEachCell(cell => cell.Worksheet.GetCell(cell.Row, cell.Column, true).Bold = (bool) value);
            }
        }
    }
}
