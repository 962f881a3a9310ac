/*
 * Hosts the WPF App inside the Visual Basic application framework so that the framework's
 * single-instance support can be used. The first instance creates App, wires two
 * unhandled-exception handlers, initializes logging and runs the WPF message loop. When a later
 * launch happens in single-instance mode, the framework calls OnStartupNextInstance in the first
 * instance with the new command line, which opens the file and activates the main window. Both
 * handlers take the same lock, so concurrent failures are handled one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.VisualBasic.ApplicationServices;
using X2View.Domain.Utilities;
using X2View.GUI.Utilities;
using X2View.GUI.ViewModels;
using X2View.Language;

namespace X2View.GUI
{
    public sealed class InstanceManager : WindowsFormsApplicationBase
    {
        private readonly object mutex = new object();
        private App app;

        public InstanceManager(bool allowMultipleInstances)
        {
            IsSingleInstance = !allowMultipleInstances;
        }

        /// <summary>
        /// Runs the whole WPF application inside this override. app.Run blocks until the
        /// application shuts down, and returning false stops the framework from going on to its own
        /// Windows Forms main loop.
        /// </summary>
        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            app = new App();
            app.InitializeComponent();

            app.DispatcherUnhandledException += AppDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainOnUnhandledException;

            X2VLogger.InitializeLogFile();
            app.Run();

            return false;
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            // Only the first argument is treated as a file path, and only if that file exists.
            if (HasValidFilePath(eventArgs.CommandLine))
            {
                var fileName = eventArgs.CommandLine[0];
                var mainViewModel = Application.Current.MainWindow.DataContext as MainWindowViewModel;
                mainViewModel.OpenExternallyLoadedFile(fileName);
            }

            base.OnStartupNextInstance(eventArgs);
            Application.Current.MainWindow.Activate();
        }

        private static bool HasValidFilePath(ReadOnlyCollection<string> commandLine)
        {
            if (commandLine.Count <= 0) return false;

            var filePath = commandLine[0];
            return !String.IsNullOrEmpty(filePath) && File.Exists(filePath);
        }

        /// <summary>
        /// Errors on other threads are not recovered here: the exception is logged, a message is
        /// shown, and the process is killed at once, skipping normal shutdown.
        /// </summary>
        private void CurrentDomainOnUnhandledException(object sender, System.UnhandledExceptionEventArgs unhandledExceptionEventArgs)
        {
            lock (mutex)
            {
                X2VLogger.Log("An unhandled exception has occured in an unknown thread with no ability to save the state for the crash recovery." + Environment.NewLine + "Forcing exit.", (Exception)unhandledExceptionEventArgs.ExceptionObject);
                System.Windows.Forms.MessageBox.Show(Strings.Error_ProgramTerminating, Strings.Error_CriticalError);
                Process.GetCurrentProcess().Kill();
            }
        }

        void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            lock (mutex)
            {
                // Marking the exception handled stops WPF from terminating the process itself, so
                // the code below chooses between continuing and an orderly shutdown.
                e.Handled = true;

                var comException = e.Exception as COMException;
                // A COM exception with this specific error code is treated as recoverable: it is
                // reported and logged, and the application keeps running.
                if (comException != null && comException.ErrorCode == -2147221040)
                {
                    DialogManager.ShowCustomMessageBox(Strings.Error_CouldNotOpenClipBoard, Strings.Error_Title);
                    X2VLogger.Log(e.Exception.Message, e.Exception);
                    return;
                }

                if (app.MainWindow != null)
                {
                    MainWindow mainWindow = (MainWindow)app.MainWindow;
                    // When a view model exists, its domain state is saved before disposal, so a
                    // later start has state to recover; otherwise the exception is only logged.
                    if (mainWindow.VmMainWindow != null)
                    {
                        var domain = mainWindow.VmMainWindow.Domain;
                        X2VLogger.Log("An unhandled exception has occured in the main thread with the ability to save the state for the crash recovery.");
                        X2VLogger.Log(e.Exception.Message, e.Exception);
                        domain.SaveState();
                        domain.Dispose();
                    }
                    else
                        X2VLogger.Log("An unhandled exception has occured in the main thread with no ability to save the state for the crash recovery.", e.Exception);
                }

                // Falls back to a Windows Forms message box if the custom dialog itself throws.
                try
                {
                    DialogManager.ShowCustomMessageBox(Strings.Error_ProgramTerminating, Strings.Error_CriticalError);
                }
                catch (Exception)
                {
                    System.Windows.Forms.MessageBox.Show(Strings.Error_ProgramTerminating, Strings.Error_CriticalError);
                }

                X2VLogger.Log("Invoking shutdown on the app's dispatcher.");
                // Shutting down the dispatcher ends app.Run in OnStartup.
                app.Dispatcher.InvokeShutdown();
            }
        }
    }
}
