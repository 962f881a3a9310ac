/*
 * Carries the exception the socket reports from reading or handling a frame.
 */
using System;

namespace X2Sdk.Communication.General
{
	class SocketExceptionEventArgs : EventArgs
	{
		public Exception Exception { get; private set; }

		public SocketExceptionEventArgs(Exception exception)
		{
			Exception = exception;
		}
	}
}
