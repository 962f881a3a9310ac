/*
 * Holds the reply to GetVersion: Deserialize reads one unsigned 32-bit protocol version, which
 * BuCommands.GetVersion returns to its caller.
 */
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class VersionParameters : ICommandParameters
	{
		public uint ProtocolVersion { get; set; }
		
		public void Serialize(EndianBinaryWriter writer)
		{
			throw new System.NotImplementedException();
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			ProtocolVersion = reader.ReadUInt32();
		}
	}
}
