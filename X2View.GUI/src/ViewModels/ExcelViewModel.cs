using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using X2View.Domain.ExcelConnection;
using X2View.Domain.InstrumentCommunication;
using X2View.Domain.Session;
using X2View.GUI.Utilities;
using X2View.Language;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The Excel panel: exports measurements through the domain's spreadsheet controller, and
    /// picks the columns and units of the Custom format.
    /// </summary>
    public sealed class ExcelViewModel : ViewModelBase
    {
        private readonly ISessionController sessionController;
        private readonly IInstrumentController instrumentController;

        public ExcelViewModel(ISpreadsheetController spreadsheetController, ISessionController sessionController, IInstrumentController instrumentController)
        {
            SpreadsheetController = spreadsheetController;
            this.sessionController = sessionController;
            this.instrumentController = instrumentController;

            RefreshCommand = new RelayCommand(param => spreadsheetController.Refresh());
            UndoExportCommand = new RelayCommand(param => spreadsheetController.DeleteLastExportedRow());
            RedoExportCommand = new RelayCommand(param => spreadsheetController.ExportLastDeletedRow());
            // A second job while a worker runs would make its RunWorkerAsync throw.
            ExportChartCommand = new RelayCommand(param => spreadsheetController.ExportX2GraphToSpreadsheet(), param => !spreadsheetController.Busy);

            // Export errors can come from the export worker.
            spreadsheetController.LocalErrorOccurred += DialogManager.ShowErrorOnUiThread;
            spreadsheetController.UnmergeErrorOccurred += DialogManager.ShowErrorOnUiThread;
            spreadsheetController.ErrorOccurred += (exception, message) => DialogManager.ShowErrorOnUiThread(message);
            spreadsheetController.NoExportColumnsSelected += () => DialogManager.ShowErrorOnUiThread(Strings.CustomExportFormatNoColumnsSelected);

            // The Custom columns follow the controller's keys (a new session clears them) and the
            // session's measured values.
            spreadsheetController.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == Domain.ExcelConnection.SpreadsheetController.SpreadsheetControllerHelperPropertyNames.ColumnsToExportKeys)
                    RefreshExportColumns();
                else if (e.PropertyName == Domain.ExcelConnection.SpreadsheetController.SpreadsheetControllerHelperPropertyNames.UnitsExcelExport)
                    OnPropertyChanged("UnitsExcelExport");
            };
            sessionController.Session.Measurements.CollectionChanged += (sender, e) => RefreshExportColumns();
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
        /// The layout of the next export; choosing Custom shows its column picker.
        /// </summary>
        public ExcelExportFormat ExportFormat
        {
            get { return Domain.ExcelConnection.SpreadsheetController.ExportFormat; }
            set
            {
                Domain.ExcelConnection.SpreadsheetController.ExportFormat = value;
                OnPropertyChanged("IsCustomFormat");
                RefreshExportColumns();
            }
        }

        public bool IsCustomFormat
        {
            get { return ExportFormat == ExcelExportFormat.Custom; }
        }

        /// <summary>
        /// The columns the Custom format offers: the fixed ones, then the session's measured
        /// values and the connected sensors' units.
        /// </summary>
        public IList<ExportColumn> ExportColumns { get; private set; }

        /// <summary>
        /// The units choices of the Custom format; NoSelected is the state before one is made.
        /// </summary>
        public IEnumerable<UnitsExcelExport> UnitsChoices
        {
            get { return new[] { UnitsExcelExport.NoUnits, UnitsExcelExport.UnitsInColumns }; }
        }

        public UnitsExcelExport UnitsExcelExport
        {
            get { return SpreadsheetController.UnitsExcelExport; }
            set { SpreadsheetController.UnitsExcelExport = value; }
        }

        private void RefreshExportColumns()
        {
            if (!IsCustomFormat)
                return;
            var keys = SpreadsheetController.ColumnsToExportKeys ?? Enumerable.Empty<string>();
            ExportColumns = CustomExportItemHelpers.CreateCustomExportStaticItems()
                .Concat(CustomExportItemHelpers.CreateCustomExportDynamicItems(sessionController.Session.Measurements, instrumentController.ConnectedSensorUnits))
                .Select(item => new ExportColumn(item, keys.Contains(item.Key), ColumnCheckedChanged))
                .ToList();
            OnPropertyChanged("ExportColumns");
        }

        /// <summary>
        /// The checked columns, in the list's order, are the keys of the export. The Custom
        /// format refuses keys without a units choice, so an unmade one becomes NoUnits.
        /// </summary>
        private void ColumnCheckedChanged()
        {
            if (UnitsExcelExport == UnitsExcelExport.NoSelected)
                UnitsExcelExport = UnitsExcelExport.NoUnits;
            SpreadsheetController.ColumnsToExportKeys = ExportColumns.Where(column => column.IsChecked).Select(column => column.Item.Key).ToList();
        }

        /// <summary>
        /// Writes the measurements from Excel's active cell when Excel shows the chosen sheet, or
        /// else from the start cell, moving down to the next empty area rather than writing over
        /// cells; a rejected export (the Custom format with no columns chosen) writes nothing.
        /// </summary>
        public void ExportMeasurements(IEnumerable<IMeasurement> measurements)
        {
            SpreadsheetController.ChangeCellToSelectedCellOfSelectedSheet();
            if (!SpreadsheetController.SetExportData(measurements))
                return;
            if (!SpreadsheetController.IsExportAreaEmpty())
                SpreadsheetController.FindEmptyExportArea();
            SpreadsheetController.InitiateExcelExport(true);
        }
    }

    /// <summary>
    /// One column of the Custom format's picker.
    /// </summary>
    public sealed class ExportColumn
    {
        private readonly Action checkedChanged;
        private bool isChecked;

        public ExportColumn(CustomExportItem item, bool isChecked, Action checkedChanged)
        {
            Item = item;
            this.isChecked = isChecked;
            this.checkedChanged = checkedChanged;
        }

        public CustomExportItem Item { get; private set; }

        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                isChecked = value;
                checkedChanged();
            }
        }
    }
}
