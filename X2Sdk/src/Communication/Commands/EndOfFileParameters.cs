/*
 * Holds the CRC-32 sent at the end of a file read. Deserialize reads one unsigned 32-bit value,
 * which ReadFileHandler passes to ReadFileBuilder.
 */
using System;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class EndOfFileParameters : ICommandParameters
	{
		public uint Crc32 { get; set; }

		public void Serialize(EndianBinaryWriter writer)
		{
			throw new NotImplementedException();
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			Crc32 = reader.ReadUInt32();
		}
	}
}
