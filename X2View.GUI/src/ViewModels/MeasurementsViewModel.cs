/*
 * Presents the session's measurements for selection and acts on the selected rows: export to a
 * spreadsheet through ExcelViewModel, delete after a Yes confirmation, and mark or unmark. The
 * view's selection is copied into SessionController.SelectedMeasurements. HasMarked and
 * HasUnmarked are recomputed from the tags so the view can offer the matching action. Changes of
 * SelectedMeasurement, of the spreadsheet's Connected or SelectedWorksheet, and of the session's
 * panel layouts refresh PanelValues, CanExport and LargestPanelLayout.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Input;

using X2View.Domain.ExcelConnection;
using X2View.Domain.InstrumentCommunication;
using X2View.Domain.Session;
using X2View.GUI.Dialogs;
using X2View.GUI.Utilities;
using X2View.Language;

namespace X2View.GUI.ViewModels {
    public sealed class MeasurementsViewModel : ViewModelBase {
        public ICommand SelectedMeasurementsChanged { get; set; }
        public ICommand SelectedMeasurementExported { get; set; }
        public ICommand SelectedMeasurementDeleted { get; set; }
        public ICommand SelectedMeasurementMarked { get; set; }
        public ICommand SelectedMeasurementUnmarked { get; set; }
        public ISessionController SessionController { get; set; }
        public ISpreadsheetController SpreadsheetController { get; set; }

        /// <summary>
        /// One value per key of the current panel layout, in key order; null when no measurement is
        /// selected.
        /// </summary>
        private IList<MeasurementValue> panelValues;
        /// <summary>
        /// The session layout with the most keys, recomputed only when the PanelLayouts collection
        /// changes.
        /// </summary>
        private PanelLayout largestPanelLayout;

        private readonly ExcelViewModel excelViewModel;

        private bool canExport;

        public PanelLayout LargestPanelLayout {
            get { return largestPanelLayout; }
            set {
                largestPanelLayout = value;
                OnPropertyChanged("LargestPanelLayout");
            }
        }

        public IList<MeasurementValue> PanelValues {
            get {
                return panelValues;
            }
            set {
                panelValues = value;
                OnPropertyChanged("PanelValues");
            }
        }

        public bool CanExport {
            get { return canExport; }
            set {
                canExport = value;
                OnPropertyChanged("CanExport");
            }
        }

        public DoseBarViewModel DoseBarViewModel { get; private set; }

        public MeasurementsViewModel(ISessionController sessionController, ExcelViewModel excelViewModel, IInstrumentController instrumentController) {
            // Assigned first because ShouldAlwaysScrollToAddedMeasurement reads it.
            InstrumentController = instrumentController;
            SessionController = sessionController;
            DoseBarViewModel = new DoseBarViewModel(instrumentController);

            this.excelViewModel = excelViewModel;
            // The same controller the export goes through, so its Busy and Connected values
            // reflect the export actually used; it is subscribed to below.
            SpreadsheetController = excelViewModel.SpreadsheetController;

            // Export is enabled by CanExport, and while no export worker runs (a second one would
            // make RunWorkerAsync throw); the others, like it, need rows selected to act on.
            Predicate<object> rowsSelected = param => SessionController.SelectedMeasurements.Count > 0;
            SelectedMeasurementExported = new RelayCommand(param => ExportSelectedMeasurements(), param => !SpreadsheetController.Busy);
            SelectedMeasurementDeleted = new RelayCommand(param => DeleteSelectedMeasurements(), rowsSelected);
            SelectedMeasurementMarked = new RelayCommand(param => MarkSelectedMeasurements(), rowsSelected);
            SelectedMeasurementUnmarked = new RelayCommand(param => UnmarkSelectedMeasurements(), rowsSelected);

            SelectedMeasurementsChanged = new RelayCommand(SelectionChanged);

            // Only the collection instance present now is watched, and the handler is not run
            // here, so LargestPanelLayout stays null until that collection first changes.
            SessionController.Session.PanelLayouts.CollectionChanged += PanelLayoutsOnCollectionChanged;
            SessionController.PropertyChanged += SessionControllerOnPropertyChanged;
            SpreadsheetController.PropertyChanged += SpreadsheetControllerOnPropertyChanged;
        }

        private void ExportSelectedMeasurements() {
            excelViewModel.ExportMeasurements(SessionController.SelectedMeasurements);
        }

        public void MarkSelectedMeasurements() {
            foreach (var measurement in SessionController.SelectedMeasurements)
                measurement.Tagged = true;
        }

        public void UnmarkSelectedMeasurements() {
            foreach (var measurement in SessionController.SelectedMeasurements)
                measurement.Tagged = false;
        }

        public void DeleteSelectedMeasurements() {
            var result = GetDeleteConfirmResult();
            if (result == CustomDialogResult.Yes) {
                PerformDeleteOnSelectedMeasurements();
            }
        }

        private static CustomDialogResult GetDeleteConfirmResult() {
            return DialogManager.ShowCustomMessageBox(Strings.ListViewDataGrid_Delete_the_currently_selected_rows, Strings.ListViewDataGrid_Delete_row_confirmation, System.Windows.Forms.MessageBoxButtons.YesNo, null, false);
        }

        private void PerformDeleteOnSelectedMeasurements() {
            SessionController.DeleteSelectedMeasurements();
        }

        /// <summary>
        /// Ignores every other property; the sender is cast to ISessionController, so this handler
        /// must stay attached only to that controller.
        /// </summary>
        private void SessionControllerOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs) {
            if (!propertyChangedEventArgs.PropertyName.Equals("SelectedMeasurement"))
                return;

            var sessionController = (ISessionController) sender;
            var selectedMeasurement = sessionController.SelectedMeasurement;
            PanelValues = GetPanelValues(selectedMeasurement);
        }

        /// <summary>
        /// Walks the current layout's keys in order and takes the first scaled value belonging to
        /// each one. Keys without a value are skipped, so keys A, B and C with values only for A
        /// and C give the two entries A and C.
        /// </summary>
        private List<MeasurementValue> GetPanelValues(IMeasurement selectedMeasurement) {
            if (selectedMeasurement == null)
                return null;

            var panelValues = new List<MeasurementValue>();

            foreach (var currentPanelLayoutKey in SessionController.CurrentPanelLayout.Keys) {
                foreach (var value in selectedMeasurement.ScaledValues) {
                    if (!value.IsBelongingToPanelLayoutKey(currentPanelLayoutKey))
                        continue;

                    panelValues.Add(value);
                    break;
                }
            }

            return panelValues;
        }

        private void SpreadsheetControllerOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs) {
            if (!propertyChangedEventArgs.PropertyName.Equals("Connected") && !propertyChangedEventArgs.PropertyName.Equals("SelectedWorksheet"))
                return;

            UpdateCanExportProperty();
        }

        /// <summary>
        /// Keeps the first layout with a strictly larger key count. Starting at int.MinValue lets a
        /// layout with zero keys win, and an empty collection gives null. Key counts 3, 5, 5 choose
        /// the first layout with 5.
        /// </summary>
        private void PanelLayoutsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs) {
            var largestNumberOfKeys = int.MinValue;
            PanelLayout largestPanelLayout = null;
            foreach (var panelLayout in SessionController.Session.PanelLayouts) {
                if (largestNumberOfKeys >= panelLayout.Keys.Count)
                    continue;

                largestNumberOfKeys = panelLayout.Keys.Count;
                largestPanelLayout = panelLayout;
            }

            LargestPanelLayout = largestPanelLayout;
        }

        /// <summary>
        /// Clears the selection and both flags, then re-adds each item and ORs its tag into the
        /// flags, so a mix of tagged and untagged rows sets both flags true. An item that fails the
        /// cast is written to the console and skipped. CanExport is recomputed at the end.
        /// </summary>
        private void SelectionChanged(object selectedMeasurements) {
            SessionController.SelectedMeasurements.Clear();
            ResetMarkedMeasurements();

            foreach (var iMeasurement in ((System.Collections.IEnumerable) selectedMeasurements)) {
                try {
                    var measurement = (IMeasurement)iMeasurement;
                    UpdateMarkedMaesurements(measurement.Tagged);
                    SessionController.SelectedMeasurements.Add(measurement);
                }
                catch (Exception e) {
                    Console.WriteLine(e);
                    Console.WriteLine(e.StackTrace);
                }
            }

            UpdateCanExportProperty();
        }

        private void ResetMarkedMeasurements() {
            SessionController.HasMarked = false;
            SessionController.HasUnmarked = false;
        }

        /// <summary>
        /// With more than one row selected, the flags come from all of them. Otherwise they come
        /// from SelectedMeasurement alone, and exactly one flag ends true. When SelectedMeasurement
        /// is null, the flags are left as they were.
        /// </summary>
        public void UpdateMarkedMaesurement() { 
            if (TryBatchMeasurementTagUpdate()) return;
            if (SessionController.SelectedMeasurement == null)
                return;

            var shouldbeMarked = SessionController.SelectedMeasurement.Tagged;
            SessionController.HasMarked = shouldbeMarked;
            SessionController.HasUnmarked = !shouldbeMarked;
        }

        private bool TryBatchMeasurementTagUpdate() {
            var selectedMeasurements = SessionController.SelectedMeasurements;
            if (selectedMeasurements.Count <= 1)
                return false;

            ResetMarkedMeasurements();

            foreach (var measurement in selectedMeasurements)
                UpdateMarkedMaesurements(measurement.Tagged);

            return true;
        }

        /// <summary>
        /// The flags can only turn true here, so ResetMarkedMeasurements must run before a series
        /// of these calls.
        /// </summary>
        private void UpdateMarkedMaesurements(bool tagged) {
            SessionController.HasMarked = SessionController.HasMarked || tagged;
            SessionController.HasUnmarked = SessionController.HasUnmarked || !tagged;
        }

        private void UpdateCanExportProperty() {
            // Export needs a selection, a connected spreadsheet and a chosen sheet, whose active
            // cell it starts from. It is recomputed when the selection, Connected or the sheet
            // changes.
            CanExport = SessionController.SelectedMeasurements.Count > 0 && SpreadsheetController.Connected && SpreadsheetController.SelectedWorksheet != null;
        }

        /// <summary>
        /// Read on demand; this class raises no change notification for it.
        /// </summary>
        public bool ShouldAlwaysScrollToAddedMeasurement {
            get { return InstrumentController.IsConnectedToSurvey; }
        }

        private IInstrumentController InstrumentController { get; set; }
    }
}
