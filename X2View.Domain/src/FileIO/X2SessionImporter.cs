/*
 * Loads a session file through ThreadHandler's DoWork, replacing the controller's session, adding
 * its measurements one by one with progress and then selecting the last one. Live base-unit
 * measurements are ignored during the load and are turned back on in the finally block, even when
 * reading fails.
 */
using System;
using System.IO;
using X2View.Language;
using X2View.Domain.Session;
using X2View.Domain.Utilities;

namespace X2View.Domain.FileIO
{
	internal sealed class X2SessionImporter : ThreadHandler, ISessionImporter
	{

		private readonly X2SessionController sessionController;
		private readonly int fileVersion;

		internal X2SessionImporter(X2SessionController sessionController, int fileVersion)
		{
			this.sessionController = sessionController;
			this.fileVersion = fileVersion;
		}

		public void ImportSession(string filename)
		{
			DoWork(() =>
			{
				try
				{
					sessionController.IsListeningToBaseUnitMeasurements = false;
					using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						var session = SessionReader.ReadSession(fileStream, fileVersion);
						sessionController.StartNewSession(session, filename);
						sessionController.AddSessionMeasurementsOneByOneWithProgress(session, BackgroundWorker);
						sessionController.SelectLastMeasurement(session);
					}
				}
				catch (InvalidOperationException)
				{
					// An InvalidOperationException from reading is reported as a localized
					// wrong-format error; other exceptions pass through unchanged.
					throw new InvalidDataException(Strings.X2SessionImporter_WrongFileFormat);
				}
				finally
				{
					sessionController.IsListeningToBaseUnitMeasurements = true;
				}
			});
		}
	}
}
