/*
 * Carries the CRC-32 sent with CloseFile. Serialize writes it as a single unsigned 32-bit value
 * through the EndianBinaryWriter.
 */
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class CloseFileParameters : ICommandParameters
	{
		public uint Crc32 { get; set; }

		public CloseFileParameters(uint crc32)
		{
			Crc32 = crc32;
		}

		public void Serialize(EndianBinaryWriter writer)
		{
			writer.Write(Crc32);
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			throw new System.NotImplementedException();
		}
	}
}
