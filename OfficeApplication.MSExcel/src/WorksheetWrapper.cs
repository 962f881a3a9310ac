/*
 * Holds a worksheet together with its name and parent as captured at wrapping, and clears or bolds
 * rows through cell ranges. Equality and hashing use the captured parent and name, not the live
 * sheet, so a wrapper made after a rename does not equal one made before it.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// A worksheet with its name as it was when wrapped; wrappers of the same workbook and sheet
    /// name are equal, clones included.
    /// </summary>
    public class WorksheetWrapper : IListItemWrapper, ICloneable
    {
        private readonly object workbook;

        public WorksheetWrapper(Worksheet worksheet)
        {
            Worksheet = worksheet;
            // Not refreshed when the sheet is renamed.
            Name = worksheet.Name;
            workbook = worksheet.Parent;
        }

        public Worksheet Worksheet { get; private set; }

        public string Name { get; private set; }

        public Range GetRange(ExcelCell cell)
        {
            return Worksheet == null ? null : Worksheet.Range[cell.Name];
        }

        public void ClearRowContent(ExcelCell cell)
        {
            // Acts on the whole row holding the cell; the column plays no part.
            GetRange(cell).EntireRow.ClearContents();
        }

        public void SetRowBoldness(ExcelCell cell, bool bold)
        {
            GetRange(cell).EntireRow.Font.Bold = bold;
        }

        /// <summary>
        /// A shallow copy that shares Worksheet and the parent, so the clone equals the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }

        public override bool Equals(object other)
        {
            var wrapper = other as WorksheetWrapper;
            return wrapper != null && Equals(workbook, wrapper.workbook) && Name == wrapper.Name;
        }

        public override int GetHashCode()
        {
            // The parent hash times 397, xor the name hash; a null parent counts as 0.
            return (workbook == null ? 0 : workbook.GetHashCode()) * 397 ^ (Name ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
