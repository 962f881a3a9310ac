/*
 * Turns a debug message payload into text: Deserialize takes every byte left after the reader's
 * position and decodes them as UTF-8, so an empty remainder gives an empty string.
 */
using System.Text;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class DebugMessageParameters : ICommandParameters
	{
		public string MessageString { get; set; }

		public void Serialize(EndianBinaryWriter writer)
		{
			throw new System.NotImplementedException();
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			var numBytesToRead = reader.Length - reader.Position;
			var message = reader.ReadBytes((int) numBytesToRead);
			MessageString = Encoding.UTF8.GetString(message);
		}
	}
}
