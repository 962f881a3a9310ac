/*
 * Wraps the BaseUnit command set: each public method sends one command ID with its parameter
 * object through the inherited KirbyCommands send methods, either a synced send with a timeout or
 * an async send without one. Whole-file uploads go to a FileWriter built in the constructor, which
 * drives OpenWrite, WriteNext and CloseFile on this same object. Whole-file reads go to a
 * FileReader built in the constructor. Write progress from the FileWriter is re-raised from this
 * object, and the FileWriter posts progress callbacks through the dispatcher passed in here. Most
 * file-level failures reach callers as IOException, with the exceptions described at WriteFile.
 */
using System;
using System.Windows.Threading;
using X2Sdk.Communication.Files;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;
using NLog;
using System.IO;
using System.Linq;

namespace X2Sdk.Communication.Commands
{
	/// <summary>
	/// BaseUnit command set
	/// </summary>
	class BuCommands : KirbyCommands
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Synced commands wait up to 10 s by default, while SetAck and SetAccessMode use the 2 s
		/// short timeout.
		/// </summary>
		private const long defaultTimeout = 10 * 1000;
		private const long shortTimeout = 2 * 1000;

		private readonly FileWriter fileWriter;
		private readonly FileReader fileReader;
		/// <summary>
		/// The FileWriter reads this through EventDispatcher to post progress callbacks, so
		/// callbacks run wherever this dispatcher runs its work.
		/// </summary>
		private readonly Dispatcher eventDispatcher;

		public Dispatcher EventDispatcher { get { return eventDispatcher; } }
		
		public event EventHandler<FileProgressEventArgs> WriteFileProgress;

		public BuCommands(CommandQueue commandQueue, BuEventHandler buEventHandler, Dispatcher eventDispatcher)
			: base(commandQueue, typeof(BuErrorCodes))
		{
            this.eventDispatcher = eventDispatcher;
			// The writer sizes its data chunks from the link device's output report length. The
			// command queue's socket therefore needs a link device at this point.
			fileWriter = new FileWriter(commandQueue.MessageSocket.LinkDevice, this);
			fileReader = new FileReader(buEventHandler, this, null, null);

			// Hook up events
			fileWriter.WriteFileProgress += FileWriterWriteFileProgress;
		}

		public void ReadFile(ReadFileParameters readFileParameters)
		{
			SendSyncedCommand((ushort)BuCommandIds.ReadFile, readFileParameters, defaultTimeout);
		}

		public void OpenWrite(OpenWriteParameters openWriteParameters, long openFileTimeout = defaultTimeout)
		{
			SendSyncedCommand((ushort)BuCommandIds.OpenWrite, openWriteParameters, openFileTimeout);
		}

		public void WriteNext(WriteNextParameters writeNextParameters)
		{
			// Uses the async send, which takes no timeout. FileWriter calls this once per data
			// chunk between OpenWrite and CloseFile.
			SendAsyncCommand((ushort)BuCommandIds.WriteNext, writeNextParameters);
		}

		/// <summary>
		/// Closing waits 180 s by default, which matches the FileWriter default used when no
		/// message timeout is given.
		/// </summary>
		public void CloseFile(CloseFileParameters closeFileParameters, long closeFileTimeout = 180 * 1000)
		{
			SendSyncedCommand((ushort)BuCommandIds.CloseFile, closeFileParameters, closeFileTimeout);
		}
		
		public void SetAck(SetAckParameters setAckParameters)
		{
			SendSyncedCommand((ushort)BuCommandIds.SetAck, setAckParameters, shortTimeout);
		}

		public void SetAccessMode(SetAccessModeParameters setAccessModeParameters)
		{
			SendSyncedCommand((ushort)BuCommandIds.SetAccessMode, setAccessModeParameters, shortTimeout);
		}

		/// <summary>
		/// Sends GetVersion with no parameters and returns the reply decoded as VersionParameters.
		/// </summary>
		public VersionParameters GetVersion()
		{
			return GetParameters<VersionParameters>((ushort)BuCommandIds.GetVersion, null, defaultTimeout);
		}

		/// <summary>
		/// Notify BU of host ready to receive files
		/// </summary>
		public void HostReady()
		{
			SendAsyncCommand((ushort)BuCommandIds.HostReady, null);
		}

		public void ProbeMode(ProbeModeParameters parameters)
		{
			SendSyncedCommand((ushort)BuCommandIds.ProbeMode, parameters, defaultTimeout);
		}

		/// <summary>
		/// Errors reach the caller in three shapes. A Busy response error triggers one CloseFile
		/// attempt followed by a retry. Any other KirbyResponseErrorException is rethrown
		/// unchanged, because the later catch does not see exceptions thrown from a sibling catch,
		/// and a failure of the retry also propagates unwrapped. Every other exception becomes an
		/// IOException naming the file.
		/// </summary>
		public void WriteFile(string fileName, byte[] fileData, Action<ProgressEventArgs> progressCallback = null, object userState = null, long? messageTimeouts = null)
		{
			try
			{
				// Try to send file
				fileWriter.WriteFile(fileName, fileData, progressCallback, userState, messageTimeouts);
			}
			catch (KirbyResponseErrorException ex)
			{
				if (ex.KirbyResponseMessage.ErrorCode == (byte) BuErrorCodes.Busy)
				{
					// Possible local cache file still maybe be reset on BU side
					// CloseFile is used to try to clear the open file state on the BU
					try
					{
						// This close only serves to clear the open-file state. It gets 1 s, and
						// any failure is ignored so that the retry still runs.
						CloseFile(new CloseFileParameters(1), 1 * 1000);
					}
					catch (Exception)
					{
						// ignored
					}
					
					// Retry write file
					fileWriter.WriteFile(fileName, fileData, progressCallback, userState, messageTimeouts);
					log.Debug("SUCCEEDED WriteFile after unlocking Busy BU!");
				}
				else
				{
					throw;
				}
			}
			catch (Exception ex)
			{
				throw new IOException("Failed writing file \"" + fileName + "\".", ex);
			}
		}

		/// <summary>
		/// Writes the file, reads the same name back and compares the two byte by byte with
		/// SequenceEqual. A mismatch, including a length difference, raises IOException.
		/// </summary>
		public void WriteFileAndVerify(string fileName, byte[] fileData, Action<ProgressEventArgs> progressCallback, object userState)
		{
			// Try to write file
			WriteFile(fileName, fileData, progressCallback, userState);

			// Read back file
			var readBackFileData = ReadFile(fileName, progressCallback, userState);

			// Compare files
			if (!fileData.SequenceEqual(readBackFileData))
				throw new IOException("Verification of file write failed.");
		}


		/// <summary>
		/// Re-raises FileWriter progress with this BuCommands as the sender and passes the args
		/// object on unchanged.
		/// </summary>
		private void FileWriterWriteFileProgress(object sender, FileProgressEventArgs e)
		{
			// Relay FileProgressEvent
			if (WriteFileProgress != null)
				WriteFileProgress(this, e);
		}

		/// <summary>
		/// Any exception from the reader is wrapped in an IOException that carries the file name,
		/// with the original as the inner exception.
		/// </summary>
		public byte[] ReadFile(string fileName, Action<ProgressEventArgs> progressCallback = null, object userState = null)
		{
			try
			{
				return fileReader.ReadFile(fileName);
			}
			catch (Exception ex)
			{
				throw new IOException("Failed reading file \"" + fileName + "\".", ex);
			}
		}
	}
}
