/*
 * Saves the controller's current session through SessionWriter, either on the calling thread or
 * through ThreadHandler's DoWork. On success it clears the shared dirty flag and records the file
 * name. Failures are logged with the original exception, which is replaced by a generic localized
 * IOException.
 */
using System;
using System.IO;
using X2View.Language;
using X2View.Domain.Session;
using X2View.Domain.Utilities;

namespace X2View.Domain.FileIO
{
	internal sealed class X2SessionExporter : ThreadHandler, ISessionExporter
	{
		private readonly X2SessionController sessionController;
		private readonly int fileVersion;

		public Exception LastException { get; private set; }

		internal X2SessionExporter(X2SessionController sessionController, int fileVersion)
		{
			this.sessionController = sessionController;
			this.fileVersion = fileVersion;
		}

		public bool ExportSession(string filename, bool async = true)
		{
			LastException = null;

			if (!async)
			{
				try
				{
					SessionWriter.WriteSession(filename, sessionController.Session, fileVersion);
					X2SessionController.SessionDirty = false;
					sessionController.FileName = filename;
				}
				catch (Exception exception)
				{
					X2VLogger.Log("Error in export of " + filename, exception);
					LastException = new IOException(Strings.X2SessionExporter_ExportSession_Saving_file_failed);
					return false;
				}
			}
			else
			{
				DoWork(() =>
				{
					try
					{
						SessionWriter.WriteSession(filename, sessionController.Session, fileVersion);
						X2SessionController.SessionDirty = false;
						sessionController.FileName = filename;
					}
					catch (Exception exception)
					{
						X2VLogger.Log("Error in export of " + filename, exception);
						LastException = new IOException(Strings.X2SessionExporter_ExportSession_Saving_file_failed);
						//This exception is used to catch the error in the ErrorOccurred event.
						throw LastException;
					}
				});
			}

			// On the asynchronous path, true is returned once DoWork returns, so a failing write
			// shows only in LastException and the thrown exception.
			return true;
		}
	}
}
