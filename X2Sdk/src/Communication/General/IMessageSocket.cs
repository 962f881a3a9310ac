/*
 * Contract for a connection that sends Message objects, raises events for incoming messages and
 * socket exceptions, and exposes its link device.
 */
using System;
using HidLib;

namespace X2Sdk.Communication.General
{
	interface IMessageSocket
	{
		event EventHandler<MessageReceivedEventArgs> MessageReceived;
		event EventHandler<SocketExceptionEventArgs> SocketException;

		bool Connected { get; }
		ILinkDevice LinkDevice { get; }

		void Disconnect();
		void SendMessage(Message message);
	}
}
