/*
 * Carries one parsed message from the socket's read thread to MessageReceived subscribers.
 */
using System;

namespace X2Sdk.Communication.General
{
	class MessageReceivedEventArgs : EventArgs
	{
		public Message Message { get; private set; }

		public MessageReceivedEventArgs(Message message)
		{
			Message = message;
		}
	}
}
