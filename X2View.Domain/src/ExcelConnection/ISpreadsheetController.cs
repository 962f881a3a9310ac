using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using OfficeApplication.MSExcel;
using X2View.Domain.Session;
using X2View.Domain.Utilities;

namespace X2View.Domain.ExcelConnection
{
    /// <summary>
    /// Links the session's measurements to an open Excel workbook and worksheet, and raises errors
    /// and progress through IThreadHandler; its property changes reach the panel's bindings.
    /// </summary>
    public interface ISpreadsheetController : IThreadHandler, INotifyPropertyChanged
    {
        event Action<string> LocalErrorOccurred;
        event Action<string> UnmergeErrorOccurred;
        /// <summary>
        /// Raised when an export is started with no columns chosen.
        /// </summary>
        event Action NoExportColumnsSelected;

        bool ExistHistory { get; set; }
        bool AutoSend { get; set; }
        bool Connected { get; }
        bool Ready { get; }
        ReadOnlyObservableCollection<WorkbookListItem> Workbooks { get; }
        ReadOnlyObservableCollection<WorksheetListItem> Worksheets { get; }
        WorksheetListItem SelectedWorksheet { get; set; }
        WorkbookListItem SelectedWorkbook { get; set; }
        void ExportLastDeletedRow();
        void DeleteLastExportedRow();
        void ExportX2GraphToSpreadsheet();
        bool EnableExcelWarnings { get;set; }

        /// <summary>
        /// Gets or sets the columns to export.
        /// </summary>
        /// <value>The columns to export.</value>
        IEnumerable<string> ColumnsToExportKeys { get; set; }

        /// <summary>
        /// Gets or sets the state of the units Excel export.
        /// </summary>
        /// <value>The state of the units Excel export.</value>
        UnitsExcelExport UnitsExcelExport { get; set; }
        /// <summary>
        /// Supplies the measurements for the next export; the bool reports whether they were
        /// accepted.
        /// </summary>
        bool SetExportData( IEnumerable<IMeasurement> measurements );
        void Refresh();
        void ChangeCellToSelectedCellOfSelectedSheet();
        bool IsExportAreaEmpty();
        void FindEmptyExportArea();
        /// <summary>
        /// Starts an export, unmerging cells in the target area first when shouldUnmerge is true.
        /// </summary>
        bool InitiateExcelExport( bool shouldUnmerge );

        /// <summary>
        /// Update the current <see cref="IExcelExportLogic"/> of the controller.
        /// </summary>
        void UpdateExportLogic();

        /// <summary>
        /// Clears the record of earlier exports, on which ExistHistory and the undo of the last row
        /// depend.
        /// </summary>
        void ClearExportHistory();
    }

    /// <summary>
    /// Represents the state of Excel Export for Units
    /// </summary>
    public enum UnitsExcelExport
    {
        /// <summary>
        /// State where a cell for Units has not been selected
        /// </summary>
        NoSelected,
        /// <summary>
        /// Units in Excel X2 are disabled
        /// </summary>
        NoUnits,
        /// <summary>
        /// Symbols next to the column headers for each unit selected
        /// </summary>
        UnitsInColumns
    }
}
