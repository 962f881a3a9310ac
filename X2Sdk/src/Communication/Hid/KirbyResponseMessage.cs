using X2Sdk.Communication.General;

namespace X2Sdk.Communication.Hid
{
	/// <summary>
	/// The unit's answer to a command, with the same command id and an error code (0 is no error).
	/// </summary>
	class KirbyResponseMessage : Message
	{
		public byte ErrorCode { get; private set; }

		public KirbyResponseMessage(ushort commandId, byte errorCode, byte[] payload)
			: base(MessageType.Response, commandId, payload)
		{
			ErrorCode = errorCode;
		}
	}
}
