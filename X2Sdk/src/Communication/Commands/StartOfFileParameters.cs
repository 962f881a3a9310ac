/*
 * Holds the announced length of an incoming file. Deserialize reads one unsigned 32-bit value,
 * which ReadFileHandler hands to ReadFileBuilder.OnStartOfFile.
 */
using System;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class StartOfFileParameters : ICommandParameters
	{
		public uint FileLength { get; set; }

		public void Serialize(EndianBinaryWriter writer)
		{
			throw new NotImplementedException();
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			FileLength = reader.ReadUInt32();
		}
	}
}
