/*
 * Holds a cell position as a 1-based row and column and converts it to and from an A1 name. The
 * name constructor reads the leading letters as a base-26 column and the rest as the row, and Name
 * does the reverse. Equality and hashing use row and column only, and Move changes both in place.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// A cell by 1-based row and column, named in A1 style ("B3", "AA1"); cells with the same row
    /// and column are equal.
    /// </summary>
    public class ExcelCell
    {
        private const string defaultName = "A1";

        public ExcelCell(int row, int column)
        {
            Row = row;
            Column = column;
        }

        /// <summary>
        /// Takes an A1 name; null gives the default start cell A1.
        /// </summary>
        public ExcelCell(string name)
        {
            name = (name ?? defaultName).ToUpperInvariant();
            var letters = 0;
            while (letters < name.Length && char.IsLetter(name[letters]))
            {
                // Letters count in base 26 with A as 1: AA gives 1, then 1 * 26 + 1 = 27; b3, once
                // upper-cased, gives column 2.
                Column = Column * 26 + name[letters] - 'A' + 1;
                letters++;
            }
            // The rest must be an integer or int.Parse throws, so a name with no digits fails
            // here.
            Row = int.Parse(name.Substring(letters));
        }

        public ExcelCell(Range range) : this(range.Row, range.Column)
        {
        }

        public int Row { get; private set; }

        public int Column { get; private set; }

        public string Name
        {
            get
            {
                var letters = string.Empty;
                // Reverses the parse: column 28 gives (27 % 26) = 1, letter B, then (28 - 1) / 26
                // = 1 gives letter A, so AB; a column of 0 or less gives no letters.
                for (var column = Column; column > 0; column = (column - 1) / 26)
                {
                    letters = (char) ('A' + (column - 1) % 26) + letters;
                }
                return letters + Row;
            }
        }

        public void Move(int cols, int rows)
        {
            Column += cols;
            Row += rows;
        }

        public ExcelCell Clone()
        {
            return new ExcelCell(Row, Column);
        }

        public static bool operator ==(ExcelCell left, ExcelCell right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ExcelCell left, ExcelCell right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object other)
        {
            var cell = other as ExcelCell;
            return !ReferenceEquals(cell, null) && cell.Row == Row && cell.Column == Column;
        }

        public override int GetHashCode()
        {
            // Distinct for cells whose columns lie between 1 and 16384; Move changes the result.
            return Row * 16384 + Column;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
