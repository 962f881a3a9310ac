/*
 * Gathers the instrument, file I/O, spreadsheet and session controllers behind one disposable
 * object that also carries error, progress and completion events from IThreadHandler. It adds
 * logging calls and lets a previous state be saved, checked, recovered or removed.
 */
using System;
using X2View.Domain.FileIO;
using X2View.Domain.InstrumentCommunication;
using X2View.Domain.ExcelConnection;
using X2View.Domain.Utilities;
using X2View.Domain.Session;

namespace X2View.Domain
{
	public interface IDomain : IDisposable, Utilities.IThreadHandler
	{
		IInstrumentController InstrumentController { get; }

		IFileIO FileIO { get; }

		ISpreadsheetController SpreadsheetController { get; }
        ISessionController SessionController { get; }
        Session.Session RecoveredSession { get; }
        void CrashInDomain();
        void TestLogging();
        void OpenLogFile();
        void RecoverPreviousState();
        bool PreviousStateExists();
        void RemovePreviousState();
        void SaveState();
	}
}
