/*
 * Public connection contract. It opens with a dispatcher and closes explicitly, and it writes and
 * reads named files with optional progress callbacks and write timeouts. It raises events for
 * received files, background exceptions, opening and closing.
 */
using System;
using System.Windows.Threading;
using X2Sdk.Exceptions;

namespace X2Sdk.Interfaces
{
	public interface ISdkConnection
	{
		bool IsOpen { get; }

		void Open(Dispatcher dispatcher);
		void Close();

		void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler progressCallback = null, long? messageTimeouts = null);
		byte[] ReadFile(string fileName, FileProgressEventHandler progressCallback = null);
		event FileReceivedEventHandler FileReceived;

		event Action<Exception> BackgroundException;
		
		event Action<ISdkConnection> Opened;
		event Action<ISdkConnection> Closed;

		string Address { get; }
	}
}
