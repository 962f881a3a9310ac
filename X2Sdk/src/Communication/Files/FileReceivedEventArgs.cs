using System;

namespace X2Sdk.Communication.Files
{
	/// <summary>
	/// A complete file from the unit; FileName is set for files the unit pushes.
	/// </summary>
	class FileReceivedEventArgs : EventArgs
	{
		public string FileName { get; set; }
		public byte[] FileData { get; set; }
	}
}
