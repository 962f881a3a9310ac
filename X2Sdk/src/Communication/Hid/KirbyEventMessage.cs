using X2Sdk.Communication.General;

namespace X2Sdk.Communication.Hid
{
	/// <summary>
	/// A message the unit starts itself, such as file data or a ping.
	/// </summary>
	class KirbyEventMessage : Message
	{
		public KirbyEventMessage(ushort commandId, byte[] payload)
			: base(MessageType.Event, commandId, payload)
		{
		}

		public static void GetParameters(Message message, ICommandParameters target)
		{
			message.ReadParameters(target);
		}
	}
}
