namespace X2View.Tests {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Threading;
    using Microsoft.Office.Interop.Excel;
    using OfficeApplication.MSExcel;
    using X2View.Domain.ExcelConnection;
    using X2View.Domain.Session;
    using X2View.Language;
    using Xunit;

    /// <summary>
    /// The Excel export jobs through the domain's spreadsheet controller and export logic, on a
    /// stand-in Application. Under Mono no COM exists, so the controller finds no Excel and is not
    /// connected; the workbook and sheet the user would pick from its lists are handed to it here.
    /// </summary>
    [Collection(DomainCollection.Name)]
    public class DomainExcelTests : IDisposable {
        private readonly DomainFixture fixture;
        private readonly SpreadsheetController controller;
        private readonly X2SessionController sessionController;
        private readonly Application application;
        private readonly Workbook book;
        private readonly Worksheet sheet;
        private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;

        public DomainExcelTests(DomainFixture fixture) {
            this.fixture = fixture;
            controller = (SpreadsheetController)fixture.Domain.SpreadsheetController;
            sessionController = (X2SessionController)fixture.Domain.SessionController;
            sessionController.StartNewSession(string.Empty);
            sessionController.Session.PanelLayouts.Add(new PanelLayout { DetectorKey = "Rf", Name = "All", ColumnsPerRow = 2, Keys = new List<string> { "Kvp", "Dose", "DoseRate" } });
            controller.AutoSend = false;
            SpreadsheetController.ExportFormat = ExcelExportFormat.X2;

            application = new Application();
            book = application.Workbooks.Add();
            sheet = (Worksheet)book.Worksheets[1];
            var bookWrapper = new ApplicationWrapper(application).WorkbookWrappers.Single();
            controller.SelectedWorkbook = new WorkbookListItem(bookWrapper);
            controller.SelectedWorksheet = new WorksheetListItem(bookWrapper.GetWorksheetWrapper(sheet.Name));
            controller.SelectedCell = new ExcelCell("B2");
            sheet.Range["B2"].Select();

            // Dates are written in the short date pattern of the current culture.
            var dates = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            dates.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";
            Thread.CurrentThread.CurrentCulture = dates;
        }

        public void Dispose() {
            Thread.CurrentThread.CurrentCulture = culture;
            controller.AutoSend = false;
            // Closing every workbook drops a connected stand-in again, as Excel's last close does.
            OnDispatcher(() => {
                foreach (Workbook open in application.Workbooks) {
                    open.Close();
                }
            });
        }

        /// <summary>
        /// Does what raises the stand-in's events on the domain's dispatcher thread. Every controller
        /// hears these static events: those of the instrument tests' domains, made on test threads,
        /// then only queue them instead of changing the shared workbook list beside this one.
        /// </summary>
        private void OnDispatcher(Action action) {
            Exception error = null;
            fixture.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => {
                try {
                    action();
                } catch (Exception e) {
                    error = e;
                }
            }));
            fixture.Drain();
            Assert.Null(error);
        }

        /// <summary>Registers the stand-in as SpreadsheetWrapper registers a running Excel it finds (under Mono it finds none).</summary>
        private void Connect() {
            OnDispatcher(() => typeof(SpreadsheetWrapper).GetMethod("AppendApplicationWrapper", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new ApplicationWrapper(application) }));
        }

        private static Metadata Meta(string key, string name, string text, params Metadata[] children) {
            return new Metadata { Key = key, Name = name, Text = text, Data = children.ToList() };
        }

        /// <summary>An R/F measurement of the session at 10:00 plus the given seconds.</summary>
        private static X2Measurement Measurement(int index, MeasurementType type, int seconds, string comment, params Waveform[] waveforms) {
            var none = new KeyValuePair<string, string>();
            var values = new List<MeasurementValue> {
                new MeasurementValue("Tube voltage", "Kvp", "V", 81200m + index, 0, none, null),
                new MeasurementValue("Dose", "Dose", "Gy", 0.0000425m, 7, none, null)
            };
            var metadata = Meta("Measurement", "Measurement", string.Empty,
                Meta("BaseUnit", "Base unit", string.Empty, Meta("SerialNumber", "Serial number", "BU-0042")),
                Meta("Rf", "R/F sensor", string.Empty, Meta("SerialNumber", "Serial number", "RF-0007"), Meta("Calibration", "Calibration", "2026-01-15")));
            return new X2Measurement("m" + index, index, type, new DateTime(2026, 12, 13, 10, 0, 0).AddSeconds(seconds), "Rf", "R/F sensor",
                new MeasurementContext("12", index.ToString(), new DateTime(2026, 12, 13)), values, values, waveforms.ToList(), metadata,
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Beam filter", "Aluminium {2 mm}") },
                Meta("Debug", "Debug", string.Empty), none, false, comment);
        }

        /// <summary>Two completed measurements and the one still running, in the session.</summary>
        private List<IMeasurement> SessionMeasurements() {
            var session = sessionController.Session;
            session.AddMeasurement(Measurement(0, MeasurementType.Completed, 0, "First shot"));
            session.AddMeasurement(Measurement(1, MeasurementType.Completed, 90, null));
            session.AddMeasurement(Measurement(2, MeasurementType.Progressed, 120, null));
            return session.Measurements.ToList();
        }

        private object[] Cells(string area) {
            return ((Array)sheet.Range[area].Value2).Cast<object>().ToArray();
        }

        /// <summary>Runs an asynchronous job of the controller and returns the exception it ended in, or null.</summary>
        private Exception Run(Action start) {
            Exception error = null;
            using (var done = new ManualResetEventSlim()) {
                Action completed = done.Set;
                Action<Exception, string> failed = (e, m) => { error = e; done.Set(); };
                controller.TaskCompleted += completed;
                controller.ErrorOccurred += failed;
                try {
                    start();
                    Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "the job did not finish");
                } finally {
                    controller.TaskCompleted -= completed;
                    controller.ErrorOccurred -= failed;
                }
            }
            return error;
        }

        /// <summary>
        /// As the panel exports selected measurements (ExcelViewModel.ExportMeasurements): from Excel's
        /// active cell on the chosen sheet, SetExportData, down to the next empty area, then InitiateExcelExport.
        /// </summary>
        private void Export(IEnumerable<IMeasurement> measurements) {
            controller.ChangeCellToSelectedCellOfSelectedSheet();
            Assert.True(controller.SetExportData(measurements));
            if (!controller.IsExportAreaEmpty()) {
                controller.FindEmptyExportArea();
            }
            Assert.Null(Run(() => Assert.True(controller.InitiateExcelExport(true))));
        }

        [Fact]
        public void StartCell_FollowsExcelsActiveCellOnTheChosenSheet_AndRefreshFindsNoExcelUnderMono() {
            book.Worksheets.Add();
            controller.ChangeCellToSelectedCellOfSelectedSheet();
            Assert.Equal(new ExcelCell("B2"), controller.SelectedCell);

            // Choosing the sheet shows it in Excel, whose active cell then becomes the start cell.
            controller.SelectedWorksheet = controller.SelectedWorksheet;
            Assert.Same(sheet, (object)book.ActiveSheet);
            sheet.Range["D7"].Select();
            controller.ChangeCellToSelectedCellOfSelectedSheet();
            Assert.Equal(new ExcelCell("D7"), controller.SelectedCell);

            // The panel's combos hear the selection as WPF's bindings listen, through INotifyPropertyChanged.
            var heard = new List<string>();
            ((INotifyPropertyChanged)fixture.Domain.SpreadsheetController).PropertyChanged += (sender, e) => heard.Add(e.PropertyName);
            controller.Refresh();
            fixture.Drain();

            Assert.Contains("SelectedWorkbook", heard);
            Assert.False(controller.Connected);
            Assert.False(controller.Ready);
            Assert.Empty(controller.Workbooks);
            Assert.Null(controller.SelectedWorkbook);
            Assert.Equal(new ExcelCell("A1"), controller.SelectedCell);

            // With Excel found, closing the chosen workbook drops it from the list and chooses another.
            Connect();
            Workbook other = null;
            OnDispatcher(() => other = application.Workbooks.Add());
            controller.Refresh();
            fixture.Drain();
            controller.SelectedWorkbook = controller.Workbooks.Single(w => w.Name == book.Name);
            OnDispatcher(() => book.Close());
            Assert.Equal(new[] { other.Name }, controller.Workbooks.Select(w => w.Name));
            Assert.Equal(other.Name, controller.SelectedWorkbook.Name);
        }

        [Fact]
        public void ExportSelected_WritesEachFormatsRowsFromTheStartCell_AndMovesTheStartCellDown() {
            var measurements = SessionMeasurements();

            Export(measurements);
            Assert.Equal(new object[] { 1m, "R/F", "2026-12-13", "10:00:00", 81200m, "V", 0.0000425m, "Gy", null, null, "BU-0042 / RF-0007", "Beam filter:Aluminium {2 mm}", "First shot" }, Cells("B2:N2"));
            Assert.Equal(new object[] { 2m, "R/F", "2026-12-13", "10:01:30", 81201m, "V" }, Cells("B3:G3"));
            Assert.Null(sheet.Range["N3"].Value2);
            Assert.All(Cells("B4:N4"), v => Assert.Null(v));
            Assert.Equal("yyyy-MM-dd", sheet.Range["D3"].NumberFormat);
            Assert.Equal("HH:mm:ss", sheet.Range["E3"].NumberFormat);
            Assert.Equal(true, sheet.Range["N2"].WrapText);
            Assert.Equal(50d, sheet.Range["N2"].ColumnWidth);
            Assert.Equal(new ExcelCell("B4"), controller.SelectedCell);
            Assert.Equal(new ExcelCell("B4"), new ExcelCell(application.ActiveCell));
            Assert.True(controller.ExistHistory);

            // An export onto a filled area moves down to the next empty one instead of clearing it.
            sheet.Range["C4"].Value2 = "kept";
            SpreadsheetController.ExportFormat = ExcelExportFormat.XiView;
            Export(measurements.Take(1));
            Assert.Equal("kept", sheet.Range["C4"].Value2);
            Assert.Equal(new object[] { 81200m, "V", 0.0000425m, "Gy" }, Cells("B5:E5"));
            Assert.Equal(new object[] { "1", "BU-0042 / RF-0007", "2026-12-13", "10:00:00", "Beam filter:Aluminium {2 mm}", "First shot" }, Cells("V5:AA5"));

            SpreadsheetController.ExportFormat = ExcelExportFormat.Custom;
            var noColumns = 0;
            controller.NoExportColumnsSelected += () => noColumns++;
            Assert.False(controller.SetExportData(measurements));
            Assert.Equal(1, noColumns);

            controller.UnitsExcelExport = UnitsExcelExport.UnitsInColumns;
            controller.ColumnsToExportKeys = new[] {
                CustomExportItemHelpers.MeasurmentNumberKey, CustomExportItemHelpers.SensorKey, "Dose", "Hvl", CustomExportItemHelpers.SerialnumberBaseUnitKey,
                CustomExportItemHelpers.SerialnumberSensorKey, CustomExportItemHelpers.CalibrationDateKey, CustomExportItemHelpers.MeasurementDateKey,
                CustomExportItemHelpers.SettingsKey, CustomExportItemHelpers.CommentsKey
            };
            Export(measurements.Take(1));
            Assert.Equal(new object[] { "1", "R/F sensor", 0.0000425m, "Gy", null, null, "BU-0042", "RF-0007", "R/F sensor 2026-01-15", "2026-12-13", "Beam filter: Aluminium {2 mm}", "First shot" }, Cells("B6:M6"));
            Assert.Equal(new ExcelCell("B7"), controller.SelectedCell);
        }

        [Fact]
        public void AutoExport_WritesNothingWhileNotConnected_AndClearsTheRowOfTheRemovedLastExportedMeasurement() {
            controller.AutoSend = true;
            var live = Measurement(0, MeasurementType.Completed, 0, null);
            sessionController.AddMeasurement(live, true);
            fixture.Drain();
            Assert.Same(live, sessionController.SelectedMeasurement);
            Assert.Equal(0, application.WorksheetFunction.CountA(sheet.Cells));

            Export(new[] { Measurement(1, MeasurementType.Completed, 60, null) });
            Export(new[] { live });
            Assert.Equal(1m, sheet.Range["B3"].Value2);
            Assert.Null(Run(() => sessionController.Session.RemoveMeasurements(new List<IMeasurement> { live })));
            Assert.All(Cells("B3:N3"), v => Assert.Null(v));
            Assert.Equal(2m, sheet.Range["B2"].Value2);
            Assert.Equal(new ExcelCell("B3"), controller.SelectedCell);

            // Excel found but busy: the error is shown and nothing is written.
            Connect();
            application.Ready = false;
            var errors = new List<string>();
            controller.LocalErrorOccurred += errors.Add;
            sessionController.AddMeasurement(Measurement(3, MeasurementType.Completed, 180, null), true);
            fixture.Drain();
            Assert.Equal(new[] { Strings.SpreadsheetController_ExportX2Graph_ExcelNotReady }, errors);
            Assert.All(Cells("B3:N3"), v => Assert.Null(v));
        }

        [Fact]
        public void UndoAndRedo_ClearTheLastExportedRow_AndWriteItBack_UntilTheSheetChanges() {
            Export(SessionMeasurements());
            sheet.Range["P3"].Value2 = "note";

            Assert.Null(Run(controller.DeleteLastExportedRow));
            Assert.Equal(0, application.WorksheetFunction.CountA(sheet.Range["A3:XFD3"]));
            Assert.Equal(1m, sheet.Range["B2"].Value2);
            Assert.Equal(new ExcelCell("B3"), controller.SelectedCell);

            Assert.Null(Run(controller.ExportLastDeletedRow));
            Assert.Equal(new object[] { 2m, "R/F", "2026-12-13", "10:01:30", 81201m }, Cells("B3:F3"));
            Assert.Equal(new ExcelCell("B4"), controller.SelectedCell);

            // Choosing the sheet again drops the history, so there is nothing left to undo.
            controller.SelectedWorksheet = controller.SelectedWorksheet;
            Assert.False(controller.ExistHistory);
            Assert.Null(Run(controller.DeleteLastExportedRow));
            Assert.Equal(2m, sheet.Range["B3"].Value2);
            Assert.Equal(new ExcelCell("B4"), controller.SelectedCell);
        }

        [Fact]
        public void ChartExport_AddsTheDataSheetAfterTheLastSheet_WhereMonoRefusesToReleaseIt() {
            sessionController.SelectedMeasurement = Measurement(0, MeasurementType.Completed, 0, null);
            Assert.Null(Run(controller.ExportX2GraphToSpreadsheet));
            Assert.Equal(1, book.Sheets.Count);

            book.Worksheets.Add(sheet);
            var y = new[] { 0f, 0.5f, 0.85f, 0.2f, 0f };
            sessionController.SelectedMeasurement = Measurement(1, MeasurementType.Completed, 0, null, new Waveform("mGy/s", "DoseRate", "Dose rate", 1000f, new float[y.Length], y, 3, 0f));
            var error = Run(controller.ExportX2GraphToSpreadsheet);

            // CreateChartSheet hands the Sheets to Marshal.ReleaseComObject right after adding the
            // data sheet; Mono refuses the stand-in's managed objects, so the job ends there.
            Assert.IsType<ArgumentException>(error);
            Assert.Contains("ReleaseComObject", error.StackTrace);
            Assert.Equal(new[] { "Sheet2", "Sheet1", "Sheet3" }, book.Sheets.Cast<Worksheet>().Select(s => s.Name));
            Assert.Same(book.Sheets[3], book.ActiveSheet);
        }
    }
}
