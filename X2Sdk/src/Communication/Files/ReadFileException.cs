/*
 * Exception for failed file reads that carries a FileError category along with the message text.
 */
using System;
using X2Sdk.Exceptions;

namespace X2Sdk.Communication.Files
{
	class ReadFileException : Exception
	{
		public FileError Error { get; private set; }

		public ReadFileException(string message, FileError error)
			: base(message)
		{
			Error = error;
		}
	}
}
