/*
 * Turns start, data and end messages into ReadFileBuilder calls and reports the results as events.
 * Each start message replaces the builder, so a new transfer discards any unfinished one. Builder
 * errors are not thrown to the caller; they go out through ReadFileProgress with the exception
 * set, and a completed file goes out through FileReceived.
 */
using System;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;

namespace X2Sdk.Communication.Files
{
	class ReadFileHandler
	{
		private ReadFileBuilder readFileBuilder = new ReadFileBuilder();

		public event EventHandler<FileReceivedEventArgs> FileReceived;
		public event EventHandler<FileProgressEventArgs> ReadFileProgress;

		public void OnStartOfFile(Message message)
		{
			var startOfFileParameters = new StartOfFileParameters();
			KirbyEventMessage.GetParameters(message, startOfFileParameters);
			readFileBuilder = new ReadFileBuilder();
			readFileBuilder.OnStartOfFile(startOfFileParameters.FileLength);
		}

		public void OnFileData(Message message)
		{
			var fileDataParameters = new FileDataParameters();
			KirbyEventMessage.GetParameters(message, fileDataParameters);

			try
			{
				readFileBuilder.OnFileData(fileDataParameters.Data);
			}
			catch (Exception ex)
			{
				OnFileException(ex);
			}

			// Runs even after a failed chunk, so a progress event with the current byte count
			// follows the error event. TotalBytes is left unset in the progress events raised
			// here.
			OnFileProgress(readFileBuilder);
		}

		public void OnEndOfFile(Message message)
		{
			var endOfFileParameters = new EndOfFileParameters();
			KirbyEventMessage.GetParameters(message, endOfFileParameters);

			try
			{
				var fileData = readFileBuilder.OnEndOfFile(endOfFileParameters.Crc32);

				// Exceptions thrown by a FileReceived handler also land in the catch below and are
				// reported like read errors.
				if (FileReceived != null)
					FileReceived(this, new FileReceivedEventArgs { FileData = fileData });
			}
			catch (Exception ex)
			{
				OnFileException(ex);
			}
		}
		
		private void OnFileProgress(ReadFileBuilder readFileBuilder)
		{
			if (ReadFileProgress == null)
				return;

			var progressEventArgs = new FileProgressEventArgs
			{
				BytesTranceived = readFileBuilder.BytesReceived,
				Exception = null
			};
			ReadFileProgress(this, progressEventArgs);
		}

		/// <summary>
		/// With no ReadFileProgress subscriber the exception is dropped; otherwise it is reported
		/// with BytesTranceived set to 0.
		/// </summary>
		private void OnFileException(Exception ex)
		{
			// Fire local event
			if (ReadFileProgress == null)
				return;
			var eventArgs = new FileProgressEventArgs
			{
				BytesTranceived = 0,
				Exception = ex
			};
			ReadFileProgress(this, eventArgs);
		}
	}
}
