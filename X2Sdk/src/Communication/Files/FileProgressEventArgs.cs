using System;

namespace X2Sdk.Communication.Files
{
	/// <summary>
	/// Progress of a transfer inside the SDK; Exception is set when the transfer failed.
	/// </summary>
	class FileProgressEventArgs : EventArgs
	{
		public int BytesTranceived { get; set; }
		public int TotalBytes { get; set; }
		public Exception Exception { get; set; }
	}
}
