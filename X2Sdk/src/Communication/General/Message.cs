using X2Sdk.Communication.Commands;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.General
{
	/// <summary>
	/// One message of the link; each message travels in one frame (see KirbyFrameParser).
	/// </summary>
	class Message
	{
		public MessageType Type { get; private set; }
		public ushort CommandId { get; private set; }
		public byte[] Payload { get; private set; }

		public Message(MessageType type, ushort commandId, byte[] payload)
		{
			Type = type;
			CommandId = commandId;
			Payload = payload ?? new byte[0];
		}

		/// <summary>
		/// A command with the serialized parameters as payload; null parameters give an empty one.
		/// </summary>
		public static Message CreateCommand(ushort commandId, ICommandParameters parameters)
		{
			var writer = new EndianBinaryWriter(KirbyFrameParser.ByteOrder);
			if (parameters != null)
				parameters.Serialize(writer);
			return new Message(MessageType.Command, commandId, writer.ToArray());
		}

		/// <summary>
		/// Fills target from the payload; a payload that does not fit throws
		/// CommandParametersDeserializationException.
		/// </summary>
		public void ReadParameters(ICommandParameters target)
		{
			try
			{
				target.Deserialize(new EndianBinaryReader(Payload, KirbyFrameParser.ByteOrder));
			}
			catch (System.Exception ex)
			{
				throw new CommandParametersDeserializationException(string.Format("Cannot read {0} from message 0x{1:X4}: {2}", target.GetType().Name, CommandId, ex.Message));
			}
		}
	}
}
