using System;
using System.Threading;
using X2Sdk.Communication.General;

namespace X2Sdk.Communication.Hid
{
	/// <summary>
	/// Sends commands over the socket one synced command at a time and hands each the response
	/// with its command id. Responses nobody waits for are dropped; async commands go out at once.
	/// </summary>
	class CommandQueue
	{
		private readonly object syncedLock = new object();
		private readonly object responseLock = new object();
		private readonly ManualResetEvent responseReceived = new ManualResetEvent(false);
		private ushort? awaitedCommandId;
		private KirbyResponseMessage response;

		public IMessageSocket MessageSocket { get; private set; }

		public CommandQueue(IMessageSocket messageSocket)
		{
			MessageSocket = messageSocket;
			MessageSocket.MessageReceived += MessageSocketMessageReceived;
		}

		/// <summary>
		/// Sends the command and waits for its response; throws TimeoutException when none comes
		/// within timeoutMs.
		/// </summary>
		public KirbyResponseMessage SendSynced(Message command, long timeoutMs)
		{
			lock (syncedLock)
			{
				lock (responseLock)
				{
					awaitedCommandId = command.CommandId;
					response = null;
					responseReceived.Reset();
				}

				try
				{
					MessageSocket.SendMessage(command);
					if (!responseReceived.WaitOne((int)Math.Min(Math.Max(timeoutMs, 0), int.MaxValue)))
						throw new TimeoutException(string.Format("No response to command 0x{0:X4} within {1} ms.", command.CommandId, timeoutMs));
					return response;
				}
				finally
				{
					lock (responseLock)
						awaitedCommandId = null;
				}
			}
		}

		public void SendAsync(Message command)
		{
			MessageSocket.SendMessage(command);
		}

		private void MessageSocketMessageReceived(object sender, MessageReceivedEventArgs e)
		{
			var message = e.Message as KirbyResponseMessage;
			if (message == null)
				return;

			lock (responseLock)
			{
				if (awaitedCommandId != message.CommandId)
					return;
				response = message;
				awaitedCommandId = null;
				responseReceived.Set();
			}
		}
	}
}
