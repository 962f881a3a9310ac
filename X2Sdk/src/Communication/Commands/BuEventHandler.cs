using System;
using NLog;
using X2Sdk.Communication.Files;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;

namespace X2Sdk.Communication.Commands
{
	/// <summary>
	/// Dispatches the messages the unit starts: the file of a ReadFile to ReadFileHandler, pushed
	/// files (the Async ids) to AsyncFileReceived, debug messages to the log, and a Ping is answered
	/// with a Pong. It runs on the socket's read thread; a failure goes back to the socket, which
	/// reports it through its SocketException event.
	/// </summary>
	class BuEventHandler
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		private readonly CommandQueue commandQueue;
		private readonly ReadFileBuilder asyncFileBuilder = new ReadFileBuilder();
		private string asyncFileName;

		public ReadFileHandler ReadFileHandler { get; private set; }

		/// <summary>
		/// A complete file the unit pushed, with its name.
		/// </summary>
		public event EventHandler<FileReceivedEventArgs> AsyncFileReceived;

		public BuEventHandler(CommandQueue commandQueue)
		{
			this.commandQueue = commandQueue;
			ReadFileHandler = new ReadFileHandler();
			commandQueue.MessageSocket.MessageReceived += MessageSocketMessageReceived;
		}

		private void MessageSocketMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			var message = e.Message;
			if (message is KirbyResponseMessage)
				return;

			switch ((BuCommandIds)message.CommandId)
			{
				case BuCommandIds.StartOfFile:
					ReadFileHandler.OnStartOfFile(message);
					break;
				case BuCommandIds.FileData:
					ReadFileHandler.OnFileData(message);
					break;
				case BuCommandIds.EndOfFile:
					ReadFileHandler.OnEndOfFile(message);
					break;
				case BuCommandIds.AsyncStartOfFile:
					var start = new AsyncStartOfFileParameters();
					KirbyEventMessage.GetParameters(message, start);
					asyncFileName = start.FileName;
					asyncFileBuilder.OnStartOfFile(start.FileLength);
					break;
				case BuCommandIds.AsyncFileData:
					var data = new AsyncFileDataParameters();
					KirbyEventMessage.GetParameters(message, data);
					asyncFileBuilder.OnFileData(data.Data);
					break;
				case BuCommandIds.AsyncEndOfFile:
					var end = new AsyncEndOfFileParameters();
					KirbyEventMessage.GetParameters(message, end);
					var fileData = asyncFileBuilder.OnEndOfFile(end.Crc32);
					if (AsyncFileReceived != null)
						AsyncFileReceived(this, new FileReceivedEventArgs { FileName = asyncFileName, FileData = fileData });
					break;
				case BuCommandIds.DebugMessage:
					var debugMessage = new DebugMessageParameters();
					KirbyEventMessage.GetParameters(message, debugMessage);
					log.Debug("Base unit: {0}", debugMessage.MessageString);
					break;
				case BuCommandIds.Ping:
					commandQueue.SendAsync(Message.CreateCommand((ushort)BuCommandIds.Pong, null));
					break;
				default:
					log.Debug("Ignored message 0x{0:X4} from the base unit.", message.CommandId);
					break;
			}
		}
	}
}
