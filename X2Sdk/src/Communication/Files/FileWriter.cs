/*
 * Uploads a whole file as one OpenWrite, then a run of WriteNext chunks, then a CloseFile carrying
 * the CRC-32 of all the data, all sent through BuCommands. A lock stops concurrent calls on one
 * instance from interleaving their command sequences. After each chunk, progress is raised
 * synchronously as an event and, if a callback was given, posted to the BuCommands dispatcher.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using HidLib;
using NLog;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Files
{
	internal class FileWriter
	{
		/// <summary>
		/// Per-report overhead subtracted from the output report length: 6 header bytes plus 1
		/// extra byte.
		/// </summary>
		private const int headerBytes = 6;
		private const int extraBytes = 1;
		private readonly object lockObject = new object();
		private readonly int maxDataBytesPerFrame;
		private readonly BuCommands buCommands;

		public event EventHandler<FileProgressEventArgs> WriteFileProgress;

		public FileWriter(ILinkDevice linkDevice, BuCommands buCommands)
		{
			this.buCommands = buCommands;
			// For a 64-byte output report this gives 64 - 6 - 1 = 57 data bytes per WriteNext.
			maxDataBytesPerFrame = linkDevice.OutputReportByteLength - headerBytes - extraBytes;
		}

		public void WriteFile(string fileName, byte[] fileData, Action<ProgressEventArgs> progressCallback, object userState, long? messageTimeouts = null)
		{
			// Only allow one write file at the time
			lock (lockObject)
			{
				// When messageTimeouts is given, it replaces both the 10 s open timeout and the
				// 180 s close timeout.
				if (!messageTimeouts.HasValue)
					buCommands.OpenWrite(new OpenWriteParameters(fileName, (uint)fileData.Length), 10 * 1000);
				else
					buCommands.OpenWrite(new OpenWriteParameters(fileName, (uint)fileData.Length), (long)messageTimeouts);

				// Send file data
				for (int numBytesWritten = 0; numBytesWritten < fileData.Length; numBytesWritten += maxDataBytesPerFrame)
				{
					// The last chunk is the remainder. A 120-byte file with 57-byte chunks sends
					// 57, 57 and 6 bytes and reports progress 57, 114 and 120. An empty file sends
					// no chunks and goes straight to CloseFile.
					var frameSize = Math.Min(maxDataBytesPerFrame, fileData.Length - numBytesWritten);
					var frameData = new byte[frameSize];
					Array.Copy(fileData, numBytesWritten, frameData, 0, frameSize);

					var writeNextParameters = new WriteNextParameters(frameData);
					buCommands.WriteNext(writeNextParameters);

					OnFileProgress(numBytesWritten + frameSize, fileData.Length, progressCallback, userState);
				}

				// Close file
				var crc32 = CrcCalculator.CalculateCrc32(fileData);
				try
				{
					if (!messageTimeouts.HasValue)
						buCommands.CloseFile(new CloseFileParameters(crc32), 180 * 1000);
					else
						buCommands.CloseFile(new CloseFileParameters(crc32), (long)messageTimeouts);
				}
				catch (TimeoutException)
				{
					// Allow the close file to timeout when writing empty file
					if (fileData.Length != 0)
						throw;
				}
			}
		}

		private void OnFileProgress(int numBytesWritten, int totalBytes, Action<ProgressEventArgs> progressCallback, object userState)
		{
			// Fire local event to be used in Sdk
			if (WriteFileProgress != null)
			{
				var e = new FileProgressEventArgs
				{
					BytesTranceived = numBytesWritten,
					TotalBytes = totalBytes,
					Exception = null
				};
				WriteFileProgress(this, e);
			}

			// Fire callback to the connection, using the BU thread
			if (progressCallback == null)
				return;

			var progressEventArgs = new ProgressEventArgs(numBytesWritten, totalBytes, userState);
			// BeginInvoke queues the callback without waiting. Callbacks may therefore run on the
			// dispatcher's thread after WriteFile has already returned.
			buCommands.EventDispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, progressEventArgs);
		}

	}
}
