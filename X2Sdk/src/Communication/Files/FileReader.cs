using System;
using System.Threading;
using System.Windows.Threading;
using X2Sdk.Communication.Commands;

namespace X2Sdk.Communication.Files
{
	/// <summary>
	/// Reads a file from the unit: a ReadFile command, then the file as StartOfFile, FileData and
	/// EndOfFile through the event handler's ReadFileHandler, within BuConstants.ReadFileTimeout.
	/// </summary>
	class FileReader
	{
		private readonly object lockObject = new object();
		private readonly BuEventHandler buEventHandler;
		private readonly BuCommands buCommands;
		private readonly Action<ProgressEventArgs> progressCallback;
		private readonly object userState;

		public FileReader(BuEventHandler buEventHandler, BuCommands buCommands, Action<ProgressEventArgs> progressCallback, object userState)
		{
			this.buEventHandler = buEventHandler;
			this.buCommands = buCommands;
			this.progressCallback = progressCallback;
			this.userState = userState;
		}

		/// <summary>
		/// Throws the ReadFileException of a failed transfer, and TimeoutException when the file
		/// does not arrive in time.
		/// </summary>
		public byte[] ReadFile(string fileName)
		{
			// Only one read at the time, since the unit sends the file without its name.
			lock (lockObject)
			{
				byte[] fileData = null;
				Exception error = null;
				var done = new ManualResetEvent(false);
				EventHandler<FileReceivedEventArgs> received = (sender, e) =>
				{
					fileData = e.FileData;
					done.Set();
				};
				EventHandler<FileProgressEventArgs> progress = (sender, e) =>
				{
					if (e.Exception != null)
					{
						error = e.Exception;
						done.Set();
					}
					else if (progressCallback != null)
					{
						buCommands.EventDispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, new ProgressEventArgs(e.BytesTranceived, e.TotalBytes, userState));
					}
				};

				var readFileHandler = buEventHandler.ReadFileHandler;
				readFileHandler.FileReceived += received;
				readFileHandler.ReadFileProgress += progress;
				try
				{
					buCommands.ReadFile(new ReadFileParameters(fileName));
					if (!done.WaitOne(BuConstants.ReadFileTimeout))
						throw new TimeoutException(string.Format("File \"{0}\" did not arrive within {1} ms.", fileName, BuConstants.ReadFileTimeout));
					if (error != null)
						throw error;
					return fileData;
				}
				finally
				{
					readFileHandler.FileReceived -= received;
					readFileHandler.ReadFileProgress -= progress;
				}
			}
		}
	}
}
