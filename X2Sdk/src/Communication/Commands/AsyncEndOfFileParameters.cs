/*
 * Holds the CRC-32 carried by an asynchronous end-of-file message. Deserialize reads it as one
 * unsigned 32-bit value.
 */
using System;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class AsyncEndOfFileParameters : ICommandParameters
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
