using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using OfficeApplication.MSExcel;
using X2View.Domain;
using X2View.Domain.InstrumentCommunication;
using X2View.Domain.Session;
using X2View.Domain.Utilities;
using X2View.GUI.Dialogs;
using X2View.GUI.Properties;
using X2View.GUI.Utilities;
using X2View.Language;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// Owns the domain and the view models of the main window's panels.
    /// </summary>
    public sealed class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The session file layout that SessionWriter writes.
        /// </summary>
        private const int fileVersion = 2;

        public MainWindowViewModel(Dispatcher dispatcher)
        {
            Domain = new X2Domain(dispatcher, fileVersion, StringToConnectionModeConverter.ToMode(Settings.Default.ConnectionMode));
            Domain.FileIO.ErrorOccurred += (exception, message) => DialogManager.ShowCustomMessageBox(message, Strings.Error_Title);

            SpreadsheetWrapper.ExportStartCell = Settings.Default.ExcelStartCell;

            VmExcel = new ExcelViewModel(Domain.SpreadsheetController, Domain.SessionController, Domain.InstrumentController);
            VmMeasurementView = new MeasurementsViewModel(Domain.SessionController, VmExcel, Domain.InstrumentController);
            VmConnections = new ConnectionsViewModel(Domain.InstrumentController, VmMeasurementView.DoseBarViewModel);
            VmMeasurementInformation = new VmMeasurementInformation(Domain.SessionController);
            VmChart = new ChartViewModel(Domain.SessionController);

            // The base unit's workers (import, firmware update) drive the progress window that
            // their callers open.
            var instrument = (IThreadHandler)Domain.InstrumentController;
            instrument.ProgressChanged += ProgressManager.SetProgress;
            instrument.TaskCompleted += ProgressManager.Close;
            instrument.ErrorOccurred += (exception, message) =>
            {
                ProgressManager.Close();
                DialogManager.ShowCustomMessageBox(message, Strings.Error_Title);
            };
            // Measurements arriving from any source (base unit, browser import, file) show the
            // session screen.
            Domain.SessionController.Session.Measurements.CollectionChanged += (sender, e) =>
            {
                if (Domain.SessionController.Session.Measurements.Count > 0 && LeavingWelcomeScreen != null)
                    LeavingWelcomeScreen();
            };
            var app = Application.Current as App;
            if (app != null)
                app.OpenRecentFileRequested += (sender, e) => OpenExternallyLoadedFile(e.Path);

            SaveCommand = new RelayCommand(param => Save());
            // Save As always asks for the name; SessionSavedAs ignores the null of a save that was
            // cancelled or failed.
            SaveAsCommand = new RelayCommand(param => Domain.SessionController.SessionSavedAs(SaveTo(null)));
            OpenMeasurementBrowserCommand = new RelayCommand(param => OpenMeasurementBrowser());
            OpenSettingsCommand = new RelayCommand(param => OpenSettings());
            OpenLogFileCommand = new RelayCommand(param => Domain.OpenLogFile());
            TestLoggingCommand = new RelayCommand(param => Domain.TestLogging());
            CrashInDomainCommand = new RelayCommand(param => Domain.CrashInDomain());
        }

        public ICommand SaveCommand { get; private set; }
        public ICommand SaveAsCommand { get; private set; }
        public ICommand OpenMeasurementBrowserCommand { get; private set; }
        public ICommand OpenSettingsCommand { get; private set; }
        public ICommand OpenLogFileCommand { get; private set; }
        public ICommand TestLoggingCommand { get; private set; }
        public ICommand CrashInDomainCommand { get; private set; }

        public event Action LeavingWelcomeScreen;

        public IDomain Domain { get; private set; }
        public ExcelViewModel VmExcel { get; private set; }
        public ConnectionsViewModel VmConnections { get; private set; }
        public MeasurementsViewModel VmMeasurementView { get; private set; }
        public VmMeasurementInformation VmMeasurementInformation { get; private set; }
        public ChartViewModel VmChart { get; private set; }

        /// <summary>
        /// Opens a session file given on the command line or by a second instance; failures are
        /// shown through FileIO.ErrorOccurred. The welcome screen is left once the opened
        /// session's measurements arrive.
        /// </summary>
        public void OpenExternallyLoadedFile(string path)
        {
            if (PerformSaveCheck() == CustomDialogResult.Cancel)
                return;

            Domain.FileIO.ImportSession(path);
            var app = Application.Current as App;
            if (app != null)
                app.RecentFileOpened(path);
        }

        /// <summary>
        /// Whether the open session may be dropped: Cancel keeps it. A session with unsaved
        /// changes asks first; Yes saves it, and a save that is cancelled or fails keeps it.
        /// </summary>
        public CustomDialogResult PerformSaveCheck()
        {
            if (!X2SessionController.SessionDirty)
                return CustomDialogResult.Ok;

            var result = DialogManager.ShowCustomMessageBox(Strings.MainWindow_Save_changes_to_the_session_, System.Windows.Forms.MessageBoxButtons.YesNoCancel);
            if (result == CustomDialogResult.Yes && !Save())
                return CustomDialogResult.Cancel;
            return result;
        }

        /// <summary>
        /// Saves the session to its file, asking for one while it has none.
        /// </summary>
        public bool Save()
        {
            return SaveTo(Domain.SessionController.FileName) != null;
        }

        /// <summary>
        /// Exports the session to the file, asking for a *.x2v name when none is given (Save As
        /// gives none); returns the file saved to, or null when cancelled or failed.
        /// </summary>
        private string SaveTo(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                var dialog = new SaveFileDialog { Filter = "X2View (*.x2v)|*.x2v", DefaultExt = ".x2v" };
                if (dialog.ShowDialog() != true)
                    return null;
                fileName = dialog.FileName;
            }

            if (!Domain.FileIO.ExportSession(fileName, false))
            {
                DialogManager.ShowCustomMessageBox(Domain.FileIO.LastException.Message, Strings.Error_Title);
                return null;
            }

            var app = Application.Current as App;
            if (app != null)
                app.RecentFileOpened(fileName);
            return fileName;
        }

        private void OpenMeasurementBrowser()
        {
            new MeasurementBrowser(Application.Current.MainWindow)
            {
                DataContext = new MeasurementBrowserViewModel(Domain.InstrumentController, Domain.SessionController)
            }.ShowDialog();
        }

        private void OpenSettings()
        {
            new SettingsWindow(Application.Current.MainWindow)
            {
                DataContext = new SettingsViewModel(Domain.InstrumentController)
            }.ShowDialog();
        }

        public void Dispose()
        {
            Domain.Dispose();
        }
    }
}
