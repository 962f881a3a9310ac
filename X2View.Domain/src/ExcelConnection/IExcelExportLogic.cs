/*
 * Declares the operations on an Excel export area: checking it for data cells, unmerging and
 * clearing it, exporting into it, and keeping a history of exported measurements that can be
 * looked up by cell or cleared.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using OfficeApplication.MSExcel;
using X2View.Domain.Session;

namespace X2View.Domain.ExcelConnection
{
    public interface IExcelExportLogic
    {
        ExcelArea ExportArea { get; }
        bool ContainsDataCells();
        void Unmerge();
        void ClearContents();
        int Export();
        int Export( BackgroundWorker progressReporter );
        void ClearExportHistory();
        void ExportX2DataAndGraph( IMeasurement measurement, IChartBuilder graphType );
        IMeasurement GetExportHistoryAt( ExcelCell cell );
        void SetExportData( ObservableCollection<PanelLayout> layouts, IEnumerable<IMeasurement> measurements, ExcelCell cell );
    }
}
