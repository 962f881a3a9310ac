/*
 * Connects the UI to a live Excel instance and exports session measurements into the selected
 * worksheet. The constructor captures the creating thread's dispatcher and subscribes to session
 * and spreadsheet-wrapper events; each Excel event handler re-posts itself to that dispatcher,
 * refreshes SpreadsheetModel and raises PropertyChanged. Exports go through an IExcelExportLogic
 * that UpdateExportLogic builds from ExportFormat, ColumnsToExportKeys and UnitsExcelExport, and
 * SetExportData must succeed before an export is started. SelectedCell works as the write cursor:
 * each export advances it by the rows written, and deleting the last row moves it back one. Manual
 * exports run through DoWork, while auto-send exports of completed live measurements run
 * synchronously under a static lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using OfficeApplication.MSExcel;
using X2View.Domain.Session;
using X2View.Domain.Utilities;
using X2View.Language;

namespace X2View.Domain.ExcelConnection {
	public sealed class SpreadsheetController : ThreadHandler, ISpreadsheetController {
		/// <summary>
		/// Receives a localized message from ShowLocalError, for Excel-not-ready, password and COM
		/// failures during auto-send and for COM failures caught in InitiateExcelExport.
		/// </summary>
		public event Action<string> LocalErrorOccurred;
		/// <summary>
		/// Raised only by ShowUnmergeError, after InitiateExcelExport was asked to unmerge and
		/// Unmerge threw.
		/// </summary>
		public event Action<string> UnmergeErrorOccurred;
		/// <summary>
		/// Raised by SetExportData when the format is Custom and no column keys are set; that
		/// export is then abandoned and returns false.
		/// </summary>
		public event Action NoExportColumnsSelected;
		/// <summary>
		/// INotifyPropertyChanged's event, through ISpreadsheetController; NotifyPropertyChanged
		/// raises it.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Compared with COMException.ErrorCode in GetComExceptionMessage to choose the merged-cell
		/// message; every other code gets the password-protected message.
		/// </summary>
		private const int errorCodeExportToMergedCell = -2146827284;
	
		/// <summary>
		/// Set true after an export writes rows and cleared by ClearExportHistory, which also runs
		/// whenever the selected worksheet changes.
		/// </summary>
		private bool existHistory;
		private X2SessionController sessionController;
		/// <summary>
		/// Captured from the thread that builds the controller; every Excel event handler compares
		/// against it with CheckAccess and re-posts itself here when called from another thread.
		/// </summary>
		private readonly Dispatcher dispatcher;

		/// <summary>
		/// Null until UpdateExportLogic runs; ClearExportHistory and the removal handler check for
		/// null, but the export and history methods dereference it directly.
		/// </summary>
		private IExcelExportLogic exportLogic;
		private bool enableExcelWarnings = true;

		private IEnumerable<string> myColumnsToExportKeys;

		/// <summary>
		/// The dispatcher is stored first because the handlers attached afterwards depend on it.
		/// </summary>
		public SpreadsheetController(X2Domain x2Domain) {
			dispatcher = Dispatcher.CurrentDispatcher;

			// Assigning through the property setter is what subscribes to live measurements and to
			// changes in the session's measurement list.
			SessionController = (X2SessionController) x2Domain.SessionController;
			AttachSpreadsheetEventListeners();
			ExcelRow = 1; // Typically, this will be row #2 in the Worksheet, but the way our export works means we put our index 1 below where we should start.
		}

		public bool ExistHistory {
			get { return existHistory; }
			set {
				existHistory = value;
				NotifyPropertyChanged("ExistHistory");
			}
		}

		/// <summary>
		/// Stored on the wrapper; when false, both auto-export of completed measurements and
		/// automatic row deletion on measurement removal are skipped.
		/// </summary>
		public bool AutoSend {
			get { return SpreadsheetWrapper.AutoExport; }
			set {
				SpreadsheetWrapper.AutoExport = value;
				NotifyPropertyChanged("AutoSend");
			}
		}

		public bool Connected {
			get { return SpreadsheetWrapper.Connected; }
		}

		/// <summary>
		/// False when no Excel application is selected, so callers need no separate null check.
		/// </summary>
		public bool Ready {
			get {
				var selectedApp = SpreadsheetModel.SelectedApplicationWrapper;
				return selectedApp != null && selectedApp.Ready;
			}
		}

		public ReadOnlyObservableCollection<WorkbookListItem> Workbooks {
			get { return SpreadsheetModel.WorkbookListItems; }
		}

		public ReadOnlyObservableCollection<WorksheetListItem> Worksheets {
			get { return SpreadsheetModel.WorksheetListItems; }
		}

		public WorkbookListItem SelectedWorkbook {
			get { return SpreadsheetModel.SelectedWorkbookListItem; }
			set {
				SpreadsheetModel.SelectedWorkbookListItem = value;

				// A null selection is stored but nothing is activated in Excel.
				if (value == null) return;

				// Make the selected workbook in X2 the active workbook in Excel too
				SpreadsheetModel.SelectedWorkbookWrapper.Workbook.Activate();
				NotifyPropertyChanged("SelectedWorksheet");
			}
		}

		public WorksheetListItem SelectedWorksheet {
			get { return SpreadsheetModel.SelectedWorksheetListItem;}
			set {
				SpreadsheetModel.SelectedWorksheetListItem = value;

				if (value == null) return;

				// Make the selected worksheet in X2 the active worksheet in Excel as well
				SpreadsheetModel.SelectedWorksheetWrapper.Worksheet.Activate();

				// The history refers to cells of the previously selected sheet, so it is dropped
				// before undo or redo lookups can run against the new sheet.
				ClearExportHistory();
			}
		}

		public ExcelCell SelectedCell {
			get { return SpreadsheetModel.SelectedCell; }
			set {
				SpreadsheetModel.SelectedCell = value;
				NotifyPropertyChanged("SelectedCell");
			}
		}

		public bool EnableExcelWarnings {
			get { return enableExcelWarnings; }
			set { enableExcelWarnings = value; }
		}

		/// <summary>
		/// Static, so it is shared by every controller; SetExportData and UpdateExportLogic read it
		/// when building the export logic.
		/// </summary>
		public static ExcelExportFormat ExportFormat { get; set; }

		public IEnumerable<string> ColumnsToExportKeys {
			get { return myColumnsToExportKeys; }
			set {
				// Only the identical instance is ignored; a new sequence with the same keys still
				// raises the notification.
				if (ReferenceEquals(myColumnsToExportKeys, value))
				{
					return;
				}

				myColumnsToExportKeys = value;
				NotifyPropertyChanged(SpreadsheetControllerHelperPropertyNames.ColumnsToExportKeys);
			}
		}

		/// <summary>
		/// Resolves property names from lambda expressions once, at type initialization, so the
		/// notified names follow the property declarations.
		/// </summary>
		public static class SpreadsheetControllerHelperPropertyNames {
			static SpreadsheetControllerHelperPropertyNames() {
				UnitsExcelExport = GetPropertyName<SpreadsheetController, UnitsExcelExport>(obj => obj.UnitsExcelExport);
				ColumnsToExportKeys = GetPropertyName<SpreadsheetController, IEnumerable<string>>(obj => obj.ColumnsToExportKeys);
			}

			public static string UnitsExcelExport { get; private set; }
			public static string ColumnsToExportKeys { get; private set; }

			private static string GetPropertyName<TClass, TPropertyType>(System.Linq.Expressions.Expression<Func<TClass, TPropertyType>> expression)
			{
				// Works only for lambdas that access a member directly; any other body would make
				// the cast throw InvalidCastException.
				return ((System.Linq.Expressions.MemberExpression)expression.Body).Member.Name;
			}
		}

		private UnitsExcelExport myUnitsExcelExport;
		public UnitsExcelExport UnitsExcelExport
		{
			get { return myUnitsExcelExport; }
			set
			{
				if (myUnitsExcelExport == value)
				{
					return;
				}

				myUnitsExcelExport = value;
				NotifyPropertyChanged(SpreadsheetControllerHelperPropertyNames.UnitsExcelExport);
			}
		}

		private X2SessionController SessionController {
			get { return sessionController; }
			set {
				sessionController = value;
				sessionController.MeasurementReceivedFromInstrument += OnLiveMeasurementReceived;
				sessionController.Session.Measurements.CollectionChanged += OnMeasurementsCollectionChanged;
			}
		}

		// Don't rely on Excel "ActiveCell" property since this is not a guarantee of export order.
		private static long ExcelRow {
			get;
			set;
		}

		/// <summary>
		/// Each handler attached here first checks dispatcher access and re-posts itself to the
		/// captured dispatcher before touching the model.
		/// </summary>
		private void AttachSpreadsheetEventListeners() {
			SpreadsheetWrapper.ConnectionChange += OnConnectionChanged;
			SpreadsheetWrapper.WorkbookOpen += OnWorkbookOpened;
			SpreadsheetWrapper.WorkbookClose += OnWorkbookClosed;
			SpreadsheetWrapper.WorkbookActivate += OnWorkbookActivated;
			SpreadsheetWrapper.WorkbookRename += OnWorkbookRenamed;
			SpreadsheetWrapper.WorksheetInsert += OnWorksheetInserted;
			SpreadsheetWrapper.WorksheetDelete += OnWorksheetDeleted;
			SpreadsheetWrapper.WorksheetRename += OnWorksheetRenamed;
		}

		/// <summary>
		/// Rebuilds the model from the wrapper and resets the write cursor to the wrapper's
		/// ExportStartCell, so the next export starts there rather than after earlier rows.
		/// </summary>
		public void Refresh() {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Refresh));
				return;
			}
			
			SpreadsheetWrapper.Refresh();
			SpreadsheetModel.Update();
			SelectedCell = new ExcelCell(SpreadsheetWrapper.ExportStartCell);
			NotifyPropertyChanged("Workbooks");
			NotifyPropertyChanged("Worksheets");
			NotifyPropertyChanged("SelectedWorkbook");
			NotifyPropertyChanged("SelectedWorksheet");
		}

		private void OnConnectionChanged (object sender, EventArgs e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnConnectionChanged(sender, e)));
				return;
			}
	            
			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Connection Changed", "Connected?", SpreadsheetWrapper.Connected.ToString());
			// The model is cleared only on disconnect; on reconnect it is left as is until Refresh
			// or a workbook event updates it.
			if (!Connected) {
				SpreadsheetModel.Reset();
			}

			// The row counter restarts on any connection change, whether connecting or
			// disconnecting.
			ExcelRow = 1;

			NotifyPropertyChanged("Workbooks");
			NotifyPropertyChanged("Worksheets");
			NotifyPropertyChanged("SelectedWorkbook");
			NotifyPropertyChanged("SelectedWorksheet");
			NotifyPropertyChanged("Connected");
		}
	
		private void OnWorkbookOpened(object sender, EventArgsWorkbook e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnWorkbookOpened(sender, e)));
				return;
			}

			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Workbook Open/New", "Workbook", e.WorkbookWrapper.Name);
			SpreadsheetModel.Update();
		}
	
		private void OnWorkbookClosed(object sender, EventArgsWorkbookClose e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnWorkbookClosed(sender, e)));
				return;
			}

			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Workbook Close", "Workbook", e.WorkbookName);
	        
			// Closing any workbook other than the selected one leaves the lists and history
			// untouched.
			if (SelectedWorkbook == null || SelectedWorkbook.Name != e.WorkbookName) return;
	        
			SpreadsheetModel.RefreshWorkbookListItems();
			ClearExportHistory();

			NotifyPropertyChanged("Workbooks");
			NotifyPropertyChanged("Worksheets");
			NotifyPropertyChanged("SelectedWorkbook");
			NotifyPropertyChanged("SelectedWorksheet");
		}

		private void OnWorkbookActivated(object sender, EventArgsWorkbook e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnWorkbookActivated(sender, e)));
				return;
			}

			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Workbook Activation", "Workbook", e.WorkbookWrapper.Name);
		}

		private void OnWorkbookRenamed(object sender, EventArgsWorkbookRename e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnWorkbookRenamed(sender, e)));
				return;
			}

			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Workbook Rename", "Workbook", e.NameBefore);
			
			SpreadsheetModel.RefreshWorkbookListItems();
			NotifyPropertyChanged("Workbooks");
			NotifyPropertyChanged("SelectedWorkbook");
		}

		private void OnWorksheetInserted(object sender, EventArgsWorksheet e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnWorksheetInserted(sender, e)));
				return;
			}

			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Worksheet Insert: ", "", e.ToString());
			UpdateWorksheetsListAndNotifyUI(e.WorkbookName);
		}

		private void OnWorksheetDeleted(object sender, EventArgsWorksheet e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnWorksheetDeleted(sender, e)));
				return;
			}

			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Worksheet Delete: ", "", e.ToString());
			UpdateWorksheetsListAndNotifyUI(e.WorkbookName);
		}

		private void OnWorksheetRenamed(object sender, EventArgsWorksheet e) {
			if (!dispatcher.CheckAccess()) {
				dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) (() => OnWorksheetRenamed(sender, e)));
				return;
			}

			SpreadsheetWrapper.LogConsole("SpreadsheetController", "Event - Worksheet Rename: ", "", e.ToString());

			UpdateWorksheetsListAndNotifyUI(e.WorkbookName);
		}

		private void UpdateWorksheetsListAndNotifyUI(string workbookName) {
			if (String.IsNullOrEmpty(workbookName)) return;
			// Worksheet events from workbooks other than the selected one are ignored, because
			// only the selected workbook's sheets are listed.
			if (!workbookName.Equals(SelectedWorkbook.Name)) return;

			SpreadsheetModel.RefreshWorksheetListItems();
			NotifyPropertyChanged("Worksheets");
			NotifyPropertyChanged("SelectedWorksheet");
		}

		/// <summary>
		/// With auto-send on, removing a measurement from the session deletes its row only if it
		/// was the last one exported. The cursor sits one row below the last write: for example,
		/// after writing row 5 the cursor is at row 6, so row 5 is looked up and cleared when its
		/// Id matches. Only the first removed item is checked.
		/// </summary>
		private void OnMeasurementsCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs) {
			if (!AutoSend) return;

			switch (notifyCollectionChangedEventArgs.Action) {
				case NotifyCollectionChangedAction.Remove:
					if (exportLogic == null) return;

					var removedItem = notifyCollectionChangedEventArgs.OldItems[0] as X2Measurement;
					if (removedItem == null) return;
					
					var lastExportedMeasurement = exportLogic.GetExportHistoryAt(new ExcelCell(SelectedCell.Row - 1, SelectedCell.Column)) as X2Measurement;
					if (lastExportedMeasurement == null) return;

					if (removedItem.Id == lastExportedMeasurement.Id) {
						DeleteLastExportedRow();
					}
					break;
			}
		}

		private void OnLiveMeasurementReceived(IMeasurement measurement) {
			// Only completed measurements are exported, and only while connected with auto-send
			// on; a not-ready Excel is reported through LocalErrorOccurred instead of throwing.
			if (!Connected || !AutoSend) return;

			if (measurement.Type != MeasurementType.Completed) return; // AUTO EXPORT: Ignoring all the measurement actions that aren't "finish [measurement]"

			if (!Ready) {
				// display error
				ShowLocalError(Strings.SpreadsheetController_ExportX2Graph_ExcelNotReady);
				return;
			}

			// The static lock serializes auto-send exports across all instances; this path calls
			// the synchronous Export rather than DoWork.
			lock (mutex) {
				try {

					if (!SetExportData(new List<IMeasurement> { measurement })) return;

					var rowsWritten = exportLogic.Export();
					// Advances the cursor past the written rows, e.g. row 6 with 1 row written
					// becomes row 7, and then highlights it in Excel.
					SelectedCell = new ExcelCell(SelectedCell.Row + rowsWritten, SelectedCell.Column);
					SetActiveCell(SelectedCell);
					ExistHistory = true;
					return;

				} catch (InvalidOperationException) {
					// Workbook is probably password protected
					ShowLocalError(Strings.SpreadsheetController_MeasurementExport_PasswordProtected);
				} catch (COMException) {
					// COM error - probably in save-required state
					ShowLocalError(Strings.SpreadsheetController_ExportX2Grapht_ExcelComError);
				}
			}
		}

		/// <summary>
		/// Adopts Excel's active cell as the write cursor, but only when Excel's active workbook
		/// and sheet match the selected ones by name; otherwise the cursor is unchanged.
		/// </summary>
		public void ChangeCellToSelectedCellOfSelectedSheet() {

			var application = SpreadsheetModel.SelectedApplicationWrapper.Application;
			Microsoft.Office.Interop.Excel.Worksheet excelActiveSheet = application.ActiveSheet;
			Microsoft.Office.Interop.Excel.Workbook excelActiveWorkbook = application.ActiveWorkbook;
			WorksheetWrapper X2SelectedSheet = (WorksheetWrapper)SelectedWorksheet.Wrapper;
			WorkbookWrapper X2SelectedWorkbook = (WorkbookWrapper)SelectedWorkbook.Wrapper;

			//exit cases
			if (!excelActiveWorkbook.Name.Equals(X2SelectedWorkbook.Workbook.Name)) return;
			if (!excelActiveSheet.Name.Equals(X2SelectedSheet.Worksheet.Name)) return;
			
			SelectedCell = new ExcelCell(application.ActiveCell);

	        NotifyPropertyChanged("SelectedCell");

		}

		/// <summary>
		/// Highlights the cursor cell only if the export sheet is the sheet active in Excel; any
		/// failure while reading the Excel objects just skips the highlight.
		/// </summary>
		private void SetActiveCell(ExcelCell cell) {

			Microsoft.Office.Interop.Excel.Worksheet excelActiveSheet, X2ExportWsheet;
			try {
				Microsoft.Office.Interop.Excel.Application application =
				    ((WorkbookWrapper) SelectedWorkbook.Wrapper).Parent.Application;

				excelActiveSheet = application.ActiveWorkbook.ActiveSheet;
				X2ExportWsheet = ((WorksheetWrapper)SelectedWorksheet.Wrapper).Worksheet;
			} catch (Exception) {
				// Null reference exception can occur when we're restoring the last used Workbook and Worksheet on a new Excel app - So we simply ignore it cause it's just an highlight cell thing
				return;
			}

			//exit cases
			if (X2ExportWsheet == null || excelActiveSheet == null) return;
			if (!X2ExportWsheet.Equals(excelActiveSheet)) {
				return;
			}

			// Highlight the selected cell..
			excelActiveSheet.Range[cell.Name, cell.Name].Select();
		}

	    /// <summary>
	    /// ExistHistory is cleared even when no export logic exists yet.
	    /// </summary>
	    public void ClearExportHistory()
	    {
	        ExistHistory = false;
	        if (exportLogic == null) return;
	        exportLogic.ClearExportHistory();
	    }

		private void NotifyPropertyChanged(string property) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}

		/// <summary>
		/// Redo of a deleted row: it looks up the history at the cursor cell, which after
		/// DeleteLastExportedRow is the cleared row, and writes that measurement there again. The
		/// call is silently ignored while the background worker is busy.
		/// </summary>
		public void ExportLastDeletedRow() {
			if (BackgroundWorker.IsBusy) return;
			DoWork(() => {
				       try {
					       var currentCell = new ExcelCell(SelectedCell.Row, SelectedCell.Column);
					       var measurement = exportLogic.GetExportHistoryAt(currentCell);
					       if (measurement == null) return;

					       ExportDeletedMeasurement(measurement);
				       } catch (NullReferenceException) {
					       // Missing Excel objects and COM failures are rethrown as
					       // InvalidOperationException with a localized message.
					       throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotConnected);
				       } catch (COMException) {
					       throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotReady);
				       }
			       });
		}

		private void ExportDeletedMeasurement(IMeasurement measurement) {
			IList<IMeasurement> deletedMeasurement = new List<IMeasurement>();
			deletedMeasurement.Add(measurement);
			try {
				// Reuses the current export logic without calling UpdateExportLogic, and writes at
				// the cursor.
				exportLogic.SetExportData(sessionController.Session.PanelLayouts, deletedMeasurement, SelectedCell);
				var rowsWritten = exportLogic.Export(BackgroundWorker);
				ExcelRow += rowsWritten;
				SelectedCell = new ExcelCell(SelectedCell.Row + rowsWritten, SelectedCell.Column);
			} catch (NullReferenceException) {
				throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotConnected);
			}
		}

		/// <summary>
		/// Undo of the last exported row: for example, a cursor at row 7 clears row 6 if the
		/// history has an entry there, and the cursor becomes row 6. A cursor at row 1 or above has
		/// no row before it, so nothing happens.
		/// </summary>
		public void DeleteLastExportedRow() {
			if (BackgroundWorker.IsBusy) return;
			if (SelectedCell.Row <= 1) return;
			DoWork(() => {
				       try {
					       var previousCell = new ExcelCell(SelectedCell.Row - 1, SelectedCell.Column);
					       if (exportLogic.GetExportHistoryAt(previousCell) == null) return;

					       ((WorksheetWrapper)SelectedWorksheet.Wrapper).ClearRowContent(previousCell);
					       SelectedCell = previousCell;

				       } catch (NullReferenceException) {
					       throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotConnected);
				       } catch (COMException) {
					       throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotReady);
				       }
			       });
		}

		/// <summary>
		/// Requires UpdateExportLogic to have run, since it dereferences exportLogic directly.
		/// </summary>
		public bool IsExportAreaEmpty() {
			return !exportLogic.ContainsDataCells();
		}

		/// <summary>
		/// Repeatedly shifts the export area by Move(0, 1) and moves the cursor to its start, until
		/// the area holds no data cells; it has no upper bound on the number of moves.
		/// </summary>
		public void FindEmptyExportArea() {
			bool empty = false;
			while (!empty) {
				exportLogic.ExportArea.Move(0, 1);
				SelectedCell = exportLogic.ExportArea.StartCell;
				empty = IsExportAreaEmpty();
			}
		}

		/// <summary>
		/// Returns false without touching the export logic when Custom format has no columns.
		/// Otherwise it rebuilds the export logic, so current format, column and unit settings
		/// apply, and stages the measurements to start at the cursor.
		/// </summary>
		public bool SetExportData(IEnumerable<IMeasurement> measurements) {
			if (ExportFormat == ExcelExportFormat.Custom && (ColumnsToExportKeys == null || !ColumnsToExportKeys.Any()))
			{
				if (NoExportColumnsSelected != null)
				{
					NoExportColumnsSelected();
				}
				return false;
			}
			UpdateExportLogic();
			exportLogic.SetExportData(sessionController.Session.PanelLayouts, measurements, SelectedCell);
			return true;
		}

		/// <summary>
		/// Expects SetExportData to have returned true. Optional unmerging runs first, and a
		/// failure there aborts before any cell is cleared; the previous contents are then cleared,
		/// because the new export may differ in size.
		/// </summary>
		public bool InitiateExcelExport(bool shouldUnmerge) {
			if (shouldUnmerge && !TryUnmergeExportArea()) {
				ShowUnmergeError();
				return false;
			}

			try {
				exportLogic.ClearContents(); // Clear the previous content since potentially they are of differing sizes
				PerformExcelExport();
				return true;
			} catch (COMException ce) {
				ShowLocalError(GetComExceptionMessage(ce));
				return false;
			}
		}

		/// <summary>
		/// Any exception from Unmerge counts as failure; it is reported through ShowUnmergeError
		/// rather than rethrown.
		/// </summary>
		private bool TryUnmergeExportArea() {
			try {
				exportLogic.Unmerge();
			} catch (Exception) {
				return false;
			}
			return true;
		}

		private void ShowUnmergeError() {
			string errorMessage = Strings.SpreadsheetController_MeasurementExport_AutoUnmergeFailed;
			if (UnmergeErrorOccurred != null) {
				UnmergeErrorOccurred.Invoke(errorMessage);
			}
		}

		private static string GetComExceptionMessage(COMException ce) {
			if (ce.ErrorCode == errorCodeExportToMergedCell) {
				return Strings.SpreadsheetController_MeasurementExport_CannotExportToMergedCell;
			}
			return Strings.SpreadsheetController_MeasurementExport_PasswordProtected;
		}

		private void ShowLocalError(string message) {
			if (LocalErrorOccurred != null) {
				LocalErrorOccurred.Invoke(message);
			}
		}

		/// <summary>
		/// Runs the staged export through DoWork, advances the row counter and cursor by the rows
		/// written, and sets ExistHistory only when at least one row was written.
		/// </summary>
		private void PerformExcelExport() {
			DoWork(() => {
				       try {
					       var rowsWritten = exportLogic.Export(BackgroundWorker);
					       ExcelRow += rowsWritten;
					       SelectedCell = new ExcelCell(SelectedCell.Row + rowsWritten, SelectedCell.Column);
					       SetActiveCell(SelectedCell);
					       if (rowsWritten > 0) {
						       ExistHistory = true;
					       }
				       } catch (NullReferenceException) {
					       throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotConnected);
				       }
				       // Don't catch anything else - let the Main x2controller handle it
			       });
		}

		/// <summary>
		/// Rebuilds the export logic and writes the session's selected measurement with a scatter
		/// chart; the write cursor is not moved.
		/// </summary>
		public void ExportX2GraphToSpreadsheet() {
			DoWork(() => {
				try {
					 UpdateExportLogic();
					 exportLogic.ExportX2DataAndGraph(sessionController.SelectedMeasurement, new ScatterChartBuilder());
				 } catch (NullReferenceException) {
					 throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotConnected);
				 } catch (COMException) {
					 throw new InvalidOperationException(Strings.SpreadsheetController_ExportX2Graph_ExcelNotReady);
				 }
			});
		}

		/// <summary>
		/// Static, so it is shared by every instance; taken only around auto-send exports.
		/// </summary>
		private readonly static object mutex = new object();

		/// <summary>
		/// Replaces the export logic on every call; an ExcelServiceException from the factory is
		/// rethrown with a localized connection-failure message and the original exception is not
		/// attached.
		/// </summary>
		public void UpdateExportLogic() {
			try {
				exportLogic = SpreadsheetFactory.Create(ExportFormat, ColumnsToExportKeys, this.UnitsExcelExport);
			} catch (ExcelServiceException) {
				throw new ExcelServiceException(Strings.ExcelController_FailedConnection);
			}
		}
	}
}
