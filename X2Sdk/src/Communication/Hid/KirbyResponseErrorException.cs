using System;

namespace X2Sdk.Communication.Hid
{
	/// <summary>
	/// Thrown when the unit answers a command with an error code.
	/// </summary>
	class KirbyResponseErrorException : Exception
	{
		public KirbyResponseMessage KirbyResponseMessage { get; private set; }

		public KirbyResponseErrorException(string message, KirbyResponseMessage kirbyResponseMessage)
			: base(message)
		{
			KirbyResponseMessage = kirbyResponseMessage;
		}
	}
}
