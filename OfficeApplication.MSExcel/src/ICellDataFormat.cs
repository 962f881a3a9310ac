using Microsoft.Office.Interop.Excel;

namespace OfficeApplication.MSExcel
{
    /// <summary>
    /// One value for the cell at Row, Column of a worksheet.
    /// </summary>
    public interface ICellDataFormat
    {
        int Column { get; }
        int Row { get; }
        void WriteData(Worksheet worksheet, int retryTimeLimit);
    }
}
