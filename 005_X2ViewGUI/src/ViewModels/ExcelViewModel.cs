using System.Collections.Generic;
using X2View.Domain.ExcelConnection;
using X2View.Domain.Session;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The Excel panel: exports measurements through the domain's spreadsheet controller.
    /// </summary>
    public sealed class ExcelViewModel : ViewModelBase
    {
        public ExcelViewModel(ISpreadsheetController spreadsheetController)
        {
            SpreadsheetController = spreadsheetController;
        }

        public ISpreadsheetController SpreadsheetController { get; private set; }

        /// <summary>
        /// Writes the measurements at the selected cell; a rejected export (e.g. no custom columns
        /// chosen) is reported by the controller's events.
        /// </summary>
        public void ExportMeasurements(IEnumerable<IMeasurement> measurements)
        {
            if (SpreadsheetController.SetExportData(measurements))
                SpreadsheetController.InitiateExcelExport(true);
        }
    }
}
