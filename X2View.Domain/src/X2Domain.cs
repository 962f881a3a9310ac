/*
 * Central domain object that creates and exposes the session, instrument, file and spreadsheet
 * controllers, all sharing one UI dispatcher and file version. It also runs crash recovery, saving
 * the session to a fixed backup file in user storage and reading it back on a background worker
 * from its ThreadHandler base. It also offers logging hooks for testing.
 */
using System;
using System.Windows.Threading;
using X2View.Domain.ExcelConnection;
using X2View.Domain.FileIO;
using X2View.Domain.InstrumentCommunication;
using X2View.Domain.Session;
using X2View.Domain.Utilities;
using X2View.Language;

namespace X2View.Domain
{
    public sealed class X2Domain : ThreadHandler, IDomain
    {
        /// <summary>
        /// Define a filename for a crash recovery file.
        /// </summary>
        private static readonly string crashRecoveryFilename = System.IO.Path.Combine(X2View.Domain.FileIO.FileIO.GetUserStoragePath(),
            "crashRecovery.bak");

        /// <summary>
        /// Passed to the session controller and file IO at construction, and used again when
        /// reading the recovery file.
        /// </summary>
        private readonly int fileVersion;

        public Session.Session RecoveredSession { get; private set; }

        public IInstrumentController InstrumentController { get; private set; }

        public IFileIO FileIO { get; private set; }

        public ISpreadsheetController SpreadsheetController { get; private set; }

        public ISessionController SessionController { get; private set; }

        public X2Domain(Dispatcher dispatcher, int fileVersion, ConnectionMode initialConnectionMode)
        {
            // The static dispatcher is set before the controllers are built, so property
            // notifications raised from then on can reach the UI thread.
            PropertyChangedHelper.UIDispatcher = dispatcher;
            SessionController = new X2SessionController(this, dispatcher, fileVersion);
            InstrumentController = new X2ControllerSDK(this, dispatcher, initialConnectionMode);
            FileIO = new FileIO.FileIO(this, fileVersion);
            SpreadsheetController = new SpreadsheetController(this);
            this.fileVersion = fileVersion;
        }

        public void Dispose()
        {
            // Only the instrument controller is disposed here.
            InstrumentController.Dispose();
        }

        public void CrashInDomain()
        {
            var numbers = new[] {0, 1};
            // Writing index 2 of a two-element array throws IndexOutOfRangeException on purpose,
            // producing an unhandled domain crash.
            numbers[2] = 2;
        }

        public void TestLogging()
        {
            try
            {
                throw new Exception("Testing to throw an exception, catch it, log it and display the logfile.");
            }
            catch (Exception e)
            {
                // The entry is written on a background thread, so the log window opened next may
                // not show it yet.
                X2VLogger.Log("The exception was caught in X2Domain.ThrowExceptionCatchLogAndOpenLogfile()", e);
                X2VLogger.OpenLogFile();
            }
        }

        public void OpenLogFile()
        {
            X2VLogger.OpenLogFile();
        }

        public void RecoverPreviousState()
        {
            // Runs on the ThreadHandler worker. RecoveredSession is assigned on that thread and is
            // ready once TaskCompleted fires. A failure reaches ErrorOccurred instead.
            DoWork(delegate
            {
                try
                {
                    using (var fileStream = new System.IO.FileStream(crashRecoveryFilename, System.IO.FileMode.Open))
                    {
                        RecoveredSession = SessionReader.ReadSession(fileStream, fileVersion);
                    }
                }
                catch (Exception)
                {
                    // Any read or parse failure, including a missing file, is reported as one
                    // localized InvalidDataException, and the original exception is dropped.
                    throw new System.IO.InvalidDataException(Strings.Domain_CouldNotRecoverState); 
                }
                finally
                {
                    // The backup is deleted whether or not reading succeeded, so a bad recovery
                    // file is not offered again.
                    System.IO.File.Delete(crashRecoveryFilename);
                }
            });
        }

        public bool PreviousStateExists()
        {
            return FileIO.FileExists(crashRecoveryFilename);
        }

        public void RemovePreviousState()
        {
            System.IO.File.Delete(crashRecoveryFilename);
        }

        public void SaveState()
        {
            //Make sure the directory for document storage exists
            if (!System.IO.Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)))
            {
                System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
            // Writes the current session to the recovery file that PreviousStateExists and
            // RecoverPreviousState look for.
            FileIO.ExportSession(crashRecoveryFilename, true);
        }
    }
}
