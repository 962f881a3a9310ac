/*
 * Holds one chunk of file data from a read transfer. Deserialize copies every byte left after the
 * reader's position, so the chunk size follows the message length.
 */
using System;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class FileDataParameters : ICommandParameters
	{
		public byte[] Data { get; set; }

		public void Serialize(EndianBinaryWriter writer)
		{
			throw new NotImplementedException();
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			var length = reader.Length - reader.Position;
			Data = reader.ReadBytes((int)length);
		}
	}
}
