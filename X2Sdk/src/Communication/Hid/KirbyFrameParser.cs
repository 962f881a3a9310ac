using X2Sdk.Communication.General;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Hid
{
	/// <summary>
	/// Turns frames into messages and messages into frames. One message travels in one frame, the
	/// same over USB HID and the Bluetooth link:
	/// <code>
	/// byte 0-1   command id (BuCommandIds)
	/// byte 2     message type (MessageType: 0 command, 1 response, 2 event)
	/// byte 3     error code (BuErrorCodes) in a response, 0 otherwise
	/// byte 4-5   payload length n
	/// byte 6...  n payload bytes (the command parameters)
	/// </code>
	/// All multi-byte values, in the header and in the payload, are little-endian (ByteOrder).
	/// A frame rides in one report: byte 0 is the report id 0 (Hid.Write puts it in front of what it
	/// is given), the frame follows and zeros fill the rest. So a payload holds at most
	/// OutputReportByteLength - 7 bytes, FileWriter's 6 header bytes and 1 extra byte; input reports
	/// from the unit have the same shape, up to InputReportByteLength. The bytes after the payload
	/// are ignored. A frame shorter than the header, a payload length beyond the frame or an unknown
	/// message type is a bad frame and throws FrameParserException.
	/// </summary>
	class KirbyFrameParser : IFrameParser
	{
		public const Endianness ByteOrder = Endianness.Little;
		public const int HeaderBytes = 6;

		public Message ParseFrame(byte[] frameData)
		{
			if (frameData == null || frameData.Length < HeaderBytes)
				throw new FrameParserException("Frame shorter than its header.");

			var reader = new EndianBinaryReader(frameData, ByteOrder);
			var commandId = reader.ReadUInt16();
			var type = reader.ReadByte();
			var errorCode = reader.ReadByte();
			var length = reader.ReadUInt16();
			if (length > reader.Length - reader.Position)
				throw new FrameParserException(string.Format("Payload length {0} exceeds the frame of {1} bytes.", length, frameData.Length));
			var payload = reader.ReadBytes(length);

			switch ((MessageType)type)
			{
				case MessageType.Command:
					return new Message(MessageType.Command, commandId, payload);
				case MessageType.Response:
					return new KirbyResponseMessage(commandId, errorCode, payload);
				case MessageType.Event:
					return new KirbyEventMessage(commandId, payload);
				default:
					throw new FrameParserException(string.Format("Unknown message type {0}.", type));
			}
		}

		public static byte[] BuildFrame(Message message)
		{
			var response = message as KirbyResponseMessage;
			var writer = new EndianBinaryWriter(ByteOrder);
			writer.Write(message.CommandId);
			writer.Write((byte)message.Type);
			writer.Write(response == null ? (byte)0 : response.ErrorCode);
			writer.Write((ushort)message.Payload.Length);
			writer.Write(message.Payload);
			return writer.ToArray();
		}
	}
}
