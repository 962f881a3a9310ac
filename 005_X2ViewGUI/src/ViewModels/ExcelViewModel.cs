using System;
using System.Collections.Generic;
using System.Windows.Input;
using X2View.Domain.ExcelConnection;
using X2View.Domain.Session;
using X2View.GUI.Utilities;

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

            RefreshCommand = new RelayCommand(param => spreadsheetController.Refresh());
            UndoExportCommand = new RelayCommand(param => spreadsheetController.DeleteLastExportedRow());
            RedoExportCommand = new RelayCommand(param => spreadsheetController.ExportLastDeletedRow());
            ExportChartCommand = new RelayCommand(param => spreadsheetController.ExportX2GraphToSpreadsheet());

            // Export errors can come from the export worker.
            spreadsheetController.LocalErrorOccurred += DialogManager.ShowErrorOnUiThread;
            spreadsheetController.UnmergeErrorOccurred += DialogManager.ShowErrorOnUiThread;
        }

        public ISpreadsheetController SpreadsheetController { get; private set; }

        public ICommand RefreshCommand { get; private set; }
        public ICommand UndoExportCommand { get; private set; }
        public ICommand RedoExportCommand { get; private set; }
        public ICommand ExportChartCommand { get; private set; }

        public IEnumerable<ExcelExportFormat> ExportFormats
        {
            get { return (ExcelExportFormat[])Enum.GetValues(typeof(ExcelExportFormat)); }
        }

        /// <summary>
        /// The layout of the next export.
        /// </summary>
        public ExcelExportFormat ExportFormat
        {
            get { return Domain.ExcelConnection.SpreadsheetController.ExportFormat; }
            set { Domain.ExcelConnection.SpreadsheetController.ExportFormat = value; }
        }

        /// <summary>
        /// Writes the measurements at the selected cell; a rejected export (the custom layout with
        /// no columns chosen) writes nothing.
        /// </summary>
        public void ExportMeasurements(IEnumerable<IMeasurement> measurements)
        {
            if (SpreadsheetController.SetExportData(measurements))
                SpreadsheetController.InitiateExcelExport(true);
        }
    }
}
