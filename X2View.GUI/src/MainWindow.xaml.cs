/*
 * Hosts the application's main window. It builds the main view model, gives each panel its
 * matching child view model, and wires up the menu commands, the panel collapse callbacks and
 * domain progress events. On load it first opens a file passed at startup, which discards any
 * saved previous state. Otherwise, if a previous state exists, it starts recovery in the domain
 * and waits for the completion or error event, which rebuilds the session or reports the failure.
 * Static routed commands switch between the full layout and a small, fixed-size, topmost compact
 * layout. Both closing and exiting go through the view model's save check.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using X2View.Domain;
using X2View.Domain.Session;
using X2View.Domain.Utilities;
using X2View.GUI.Dialogs;
using X2View.GUI.Utilities;
using static X2View.GUI.Views.Common.ResizableHeader;
using X2View.GUI.ViewModels;
using X2View.Language;

namespace X2View.GUI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Pixel heights of a collapsed panel row; the information panel's header is shorter, so
        /// its row collapses to 22 instead of 28.
        /// </summary>
        private const int resizeableHeaderHeight = 28;
        private const int resizeableHeaderHeightForInformation = 22;
        /// <summary>
        /// Cached row heights that are applied when a panel is collapsed through its resizable
        /// header.
        /// </summary>
        private readonly GridLength minimizedGridLength = new GridLength(resizeableHeaderHeight);
        private readonly GridLength minimizedGridLengthForInformation = new GridLength(resizeableHeaderHeightForInformation);
        /// <summary>
        /// Window state saved on entering compact mode and restored on returning to full mode, so a
        /// maximized window comes back maximized.
        /// </summary>
        private WindowState fullWindowState;
        /// <summary>
        /// Set by ExitApplication once the save check has passed, so the OnClosing triggered by
        /// Shutdown does not ask the user a second time.
        /// </summary>
        private bool handledSaveCase;
        public MainWindowViewModel VmMainWindow { get; set; }
        private ICommand SelectedAllMeasurements { get; set; }
        public static RoutedCommand PresentViewFull { get; private set; }
        public static RoutedCommand PresentViewCompact { get; private set; }
        public static RoutedCommand ExitCommand { get; private set; }
        /// <summary>
        /// Raised with the measurement view panel's new size each time that panel is resized.
        /// </summary>
        public event Action<Size> MeasurementsViewSizeChanged;

        public MainWindow()
        {
            // The splash scope covers all of construction and ends when the constructor returns.
            using (SplashManager.Show())
            {
                Loaded += MainWindowLoaded;
                // The commands are static, so constructing a second window replaces the instances
                // that earlier bindings refer to; they are made before InitializeComponent, whose
                // menu items bind them.
                ExitCommand = new RoutedCommand();
                PresentViewCompact = new RoutedCommand();
                PresentViewFull = new RoutedCommand();
                InitializeComponent();

                // Starting in Full enables the compact command and disables the full command, per
                // the CanExecute handlers below.
                CurrentViewMode = ViewModes.Full;

                VmMainWindow = new MainWindowViewModel(Dispatcher);
                DataContext = VmMainWindow;

                // The Excel expander inside the connections panel gets its own child view model
                // rather than inheriting the panel's.
                connectedSystemsPanel.excelExpander.DataContext = VmMainWindow.VmExcel;
                connectedSystemsPanel.DataContext = VmMainWindow.VmConnections;
                measurementViewPanel.DataContext = VmMainWindow.VmMeasurementView;
                measurementInformationPanel.DataContext = VmMainWindow.VmMeasurementInformation;
                chartPanel.DataContext = VmMainWindow.VmChart;
                
                // Each resizable header reports collapse or expand through these callbacks, which
                // set the height of that panel's row in the session grid.
                measurementViewPanel.resizableHeader.Resize = MeasurementViewResized;
                measurementViewPanel.SizeChanged += MeasurementViewPanelOnSizeChanged;
                measurementInformationPanel.resizableHeader.Resize = MeasurementInformationResized;
                chartPanel.resizableHeader.Resize = ChartPanelResized;

                // In the Pink startup mode the window gets the pinkEdition gradient background and
                // the Debug menu is shown.
                if ((Application.Current as App).CurrenStartupMode == App.StartupMode.Pink)
                {
                    Background = FindResource("pinkEdition") as System.Windows.Media.LinearGradientBrush;
                    menuDebug.Visibility = Visibility.Visible;
                }
                
                SelectedAllMeasurements = new RelayCommand(param => SelectAllMeasurements());
                _selectAllMenuItem.Command = SelectedAllMeasurements;

                CommandBindings.Add(new CommandBinding(PresentViewFull, ViewFull, ViewFullCanExecute));
                CommandBindings.Add(new CommandBinding(PresentViewCompact, ViewCompact, ViewCompactCanExecute));
                CommandBindings.Add(new CommandBinding(ExitCommand, ExitApplication));
                    
                // Leaving the welcome screen swaps it for the session screen; domain progress
                // feeds the progress dialog for the window's whole lifetime.
                VmMainWindow.LeavingWelcomeScreen += VmMainWindowOnLeavingWelcomeScreen;
                ((IThreadHandler)VmMainWindow.Domain).ProgressChanged += DomainOnProgressChanged;
            }
        }

        private void SelectAllMeasurements()
        {
            measurementViewPanel.SelectAllMeasurements();
        }

        private void VmMainWindowOnLeavingWelcomeScreen()
        {
            sessionScreen.Visibility = Visibility.Visible;
            welcomeScreen.Visibility = Visibility.Hidden;
        }

        private void MeasurementViewPanelOnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            // The null check covers the case where nobody has subscribed.
            if (MeasurementsViewSizeChanged != null)
                MeasurementsViewSizeChanged(sizeChangedEventArgs.NewSize);
        }

        /// <summary>
        /// Order matters: an externally supplied file is opened first and removes any saved
        /// previous state, so the check below then finds none and recovery is skipped; with no file
        /// opened, an existing previous state is recovered.
        /// </summary>
        private void MainWindowLoaded(object sender, RoutedEventArgs args)
        {
            Activate();
            OpenExternallyLoadedFile();

            if (NoPreviousStateExist())
                return;
            
            RecoverPreviousState();
        }

        private void OpenExternallyLoadedFile()
        {
            string fileName = GetFileName();
            // Nothing is opened when no file argument was given or the app is not in Normal
            // startup mode.
            if (string.IsNullOrEmpty(fileName) || AbnormalStartup())
                return;

            VmMainWindow.OpenExternallyLoadedFile(fileName);

            // The saved state is discarded once a file is opened, which keeps MainWindowLoaded
            // from recovering over it.
            RemovePreviousStates();
        }

        /// <summary>
        /// Returns true when the current application is not an App, or when its startup mode is
        /// anything other than Normal, Pink included.
        /// </summary>
        private static bool AbnormalStartup()
        {
            var currentApp = Application.Current as App;
            if (currentApp == null)
                return true;

            return !(currentApp.CurrenStartupMode == App.StartupMode.Normal);
        }

        private static string GetFileName()
        {
            // A missing property yields an empty string, which OpenExternallyLoadedFile treats as
            // no file.
            var argument = Application.Current.Properties["ArbitraryArgName"];
            return argument == null ? string.Empty : argument.ToString();
        }

        private void RemovePreviousStates()
        {
            if (NoPreviousStateExist())
                return;
            VmMainWindow.Domain.RemovePreviousState();
        }

        private bool NoPreviousStateExist()
        {
            return !VmMainWindow.Domain.PreviousStateExists();
        }

        /// <summary>
        /// The handlers are attached before the domain starts recovering, so its completion or
        /// error event cannot be missed; the progress dialog then stays open until one of them
        /// closes it.
        /// </summary>
        private void RecoverPreviousState()
        {
            ((IThreadHandler)VmMainWindow.Domain).ErrorOccurred += ErrorOccurredOnCrashRecovery;
            ((IThreadHandler)VmMainWindow.Domain).TaskCompleted += CrashRecoveryTaskCompleted;

            VmMainWindow.Domain.RecoverPreviousState();

            ProgressManager.Show(this, Strings.MainWindow_Recovering_previous_state, false, true);
        }

        /// <summary>
        /// Detaches both recovery handlers first, so later domain task events do not run recovery
        /// handling again.
        /// </summary>
        private void CrashRecoveryTaskCompleted()
        {
            ((IThreadHandler)VmMainWindow.Domain).ErrorOccurred -= ErrorOccurredOnCrashRecovery;
            ((IThreadHandler)VmMainWindow.Domain).TaskCompleted -= CrashRecoveryTaskCompleted;

            try
            {
                // Rebuilds the session from the recovered data: start it, add its measurements
                // with progress, then select the last one.
                VmMainWindow.Domain.SessionController.StartNewSession(VmMainWindow.Domain.RecoveredSession, string.Empty);
                VmMainWindow.Domain.SessionController.AddSessionMeasurementsOneByOneWithProgress(VmMainWindow.Domain.RecoveredSession, null);
                VmMainWindow.Domain.SessionController.SelectLastMeasurement(VmMainWindow.Domain.RecoveredSession);
                
                // Marking the session dirty makes the save check on close or exit prompt for the
                // recovered data.
                X2SessionController.SessionDirty = true;
                
                ProgressManager.Close();
                VmMainWindowOnLeavingWelcomeScreen();
                
                DialogManager.ShowCustomMessageBox(Strings.MainWindow_Successfully_recovered_session,System.Windows.Forms.MessageBoxButtons.OK);
            } 
            catch(Exception exception)
            {
                // Any failure while rebuilding closes the progress dialog, logs the exception and
                // reports that the previous state could not be recovered.
                ProgressManager.Close();
                X2VLogger.Log(exception.Message, exception);
                DialogManager.ShowCustomMessageBox(Strings.MainWindow_Could_not_recover_the_previous_state_,Strings.Error_UnknownErrorOccurred, System.Windows.Forms.MessageBoxButtons.OK, null, false);
            }
        }

        /// <summary>
        /// Error path of recovery: it detaches the same two handlers as the completion path, so
        /// whichever event fires first ends recovery handling, then it shows the domain's message.
        /// </summary>
        private void ErrorOccurredOnCrashRecovery(Exception exception, string message)
        {
            ((IThreadHandler)VmMainWindow.Domain).ErrorOccurred -= ErrorOccurredOnCrashRecovery;
            ((IThreadHandler)VmMainWindow.Domain).TaskCompleted -= CrashRecoveryTaskCompleted;
            ProgressManager.Close();
            X2VLogger.Log(message, exception);
            DialogManager.ShowCustomMessageBox(message, Strings.Error_UnknownErrorOccurred, System.Windows.Forms.MessageBoxButtons.OK, null, false);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Key presses and releases are passed on to the chart panel after the window's normal
            // handling.
            chartPanel.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            chartPanel.OnKeyUp(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Unless ExitApplication already ran the save check, the user may cancel here, which
            // keeps the window open; otherwise the view model is disposed as the window closes.
            if (!handledSaveCase && VmMainWindow.PerformSaveCheck() == CustomDialogResult.Cancel)
                e.Cancel = true;
            else
                VmMainWindow.Dispose();

            base.OnClosing(e);
        }

        public enum ViewModes
        {
            Full,
            Compact
        }

        public ViewModes CurrentViewMode { get; private set; }

        /// <summary>
        /// Full restores the sizes stored in settings, allows free resizing and restores the saved
        /// window state. Compact saves that state, pins width and height to the compact settings by
        /// making min and max equal, hides the chart and data panels, stays on top and allows only
        /// minimizing.
        /// </summary>
        private void SwitchView(ViewModes viewMode)
        {
            switch (viewMode)
            {
                case ViewModes.Full:
                    chartPanel.Visibility = Visibility.Visible;
                    menuItemEdit.Visibility = Visibility.Visible;
                    CurrentViewMode = ViewModes.Full;
                    // MinHeight takes the stored height too, so the full layout cannot be shrunk
                    // below it.
                    MinHeight = Height = X2View.GUI.Properties.Settings.Default.ApplicationHeight;
                    MaxHeight = MaxWidth = Double.PositiveInfinity;
                    measurementViewPanel.Visibility = measurementInformationPanel.Visibility = Visibility.Visible;
                    // This 5-pixel shift undoes the one applied on entering compact mode, so a
                    // round trip leaves the window where it was.
                    Left -= 5;
                    Top -= 5;
                    ResizeMode = ResizeMode.CanResize;
                    Topmost = false;
                    MinWidth = Width = X2View.GUI.Properties.Settings.Default.ApplicationWidth;
                    WindowState = fullWindowState;
                    break;
                case ViewModes.Compact:
                    chartPanel.Visibility = Visibility.Collapsed;
                    menuItemEdit.Visibility = Visibility.Hidden;
                    CurrentViewMode = ViewModes.Compact;
                    // Saved before WindowState is forced to Normal below.
                    fullWindowState = WindowState;
                    MaxHeight = MinHeight = Height = X2View.GUI.Properties.Settings.Default.CompactHeight;
                    measurementInformationPanel.Visibility = measurementViewPanel.Visibility = Visibility.Collapsed;
                    Left += 5;
                    Top += 5;
                    ResizeMode = ResizeMode.CanMinimize;
                    Topmost = true;
                    MaxWidth = MinWidth = Width = X2View.GUI.Properties.Settings.Default.CompactWidth;
                    WindowState = WindowState.Normal;
                    break;
            }
        }

        private void ViewFull(object sender, ExecutedRoutedEventArgs e)
        {
            SwitchView(ViewModes.Full);
        }

        /// <summary>
        /// Each view command is enabled only in the other mode, so Full only runs from Compact,
        /// after fullWindowState has been saved.
        /// </summary>
        private void ViewFullCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (CurrentViewMode == ViewModes.Compact);
        }
        private void ViewCompact(object sender, ExecutedRoutedEventArgs e)
        {
            SwitchView(ViewModes.Compact);
        }

        private void ViewCompactCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (CurrentViewMode == ViewModes.Full);
        }

        private void ExitApplication(object sender, ExecutedRoutedEventArgs e)
        {
            // A cancelled save check leaves the application running.
            if (VmMainWindow.PerformSaveCheck() == CustomDialogResult.Cancel)
                return;

            handledSaveCase = true;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Going by the callers below, rows 0, 1 and 2 of the session grid hold the measurement
        /// view, the chart and the measurement information panel.
        /// </summary>
        private void ResizeGrid(int index, GridLength gridLength)
        {
            sessionScreen.RowDefinitions[index].Height = gridLength;
        }

        private void MeasurementViewResized(DirectionEnum direction)
        {
            // Down collapses the row to the header height; any other direction restores a one-star
            // share.
            ResizeGrid(0, direction == DirectionEnum.Down ? minimizedGridLength : new GridLength(1, GridUnitType.Star));
        }

        private void ChartPanelResized(DirectionEnum direction)
        {
            ResizeGrid(1, direction == DirectionEnum.Down ? minimizedGridLength : new GridLength(1, GridUnitType.Star));
        }

        private void MeasurementInformationResized(DirectionEnum direction)
        {
            // The information row restores to 0.34 star against 1 star for the other two rows.
            // With all three expanded, it takes 0.34 / 2.34, about 15%, of the height those star
            // rows share.
            ResizeGrid(2, direction == DirectionEnum.Down ? minimizedGridLengthForInformation : new GridLength(0.34, GridUnitType.Star));
        }

        /// <summary>
        /// Receives a percentage from the domain's thread handler and forwards it to the progress
        /// dialog.
        /// </summary>
        private static void DomainOnProgressChanged(int percentage)
        {
            ProgressManager.SetProgress(percentage);
        }
    }
}
