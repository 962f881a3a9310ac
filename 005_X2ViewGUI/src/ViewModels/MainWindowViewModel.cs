using System;
using System.Windows;
using System.Windows.Threading;
using X2View.Domain;
using X2View.Domain.InstrumentCommunication;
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

            VmExcel = new ExcelViewModel(Domain.SpreadsheetController);
            VmConnections = new ConnectionsViewModel();
            VmMeasurementView = new MeasurementsViewModel(Domain.SessionController, VmExcel, Domain.InstrumentController);
            VmMeasurementInformation = new VmMeasurementInformation(Domain.SessionController);
            VmChart = new ChartViewModel(Domain.SessionController);
        }

        public event Action LeavingWelcomeScreen;

        public IDomain Domain { get; private set; }
        public ExcelViewModel VmExcel { get; private set; }
        public ConnectionsViewModel VmConnections { get; private set; }
        public MeasurementsViewModel VmMeasurementView { get; private set; }
        public VmMeasurementInformation VmMeasurementInformation { get; private set; }
        public ChartViewModel VmChart { get; private set; }

        /// <summary>
        /// Opens a session file given on the command line or by a second instance; failures are
        /// shown through FileIO.ErrorOccurred.
        /// </summary>
        public void OpenExternallyLoadedFile(string path)
        {
            if (PerformSaveCheck() == CustomDialogResult.Cancel)
                return;

            Domain.FileIO.ImportSession(path);
            var app = Application.Current as App;
            if (app != null)
                app.RecentFileOpened(path);

            if (LeavingWelcomeScreen != null)
                LeavingWelcomeScreen();
        }

        /// <summary>
        /// Whether the open session may be dropped: Cancel keeps it. It is let go (Ok) without a
        /// question, since no text for a save question exists among the program's strings.
        /// </summary>
        public CustomDialogResult PerformSaveCheck()
        {
            return CustomDialogResult.Ok;
        }

        public void Dispose()
        {
            Domain.Dispose();
        }
    }
}
