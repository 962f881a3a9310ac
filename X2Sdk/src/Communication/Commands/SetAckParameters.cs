/*
 * Carries the acknowledgement interval sent with SetAck. Serialize writes it as an unsigned 16-bit
 * value, so intervals range from 0 to 65535.
 */
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class SetAckParameters : ICommandParameters
	{
		public ushort AckInterval { get; set; }

		public SetAckParameters(ushort ackInterval)
		{
			AckInterval = ackInterval;
		}

		public void Serialize(EndianBinaryWriter writer)
		{
			writer.Write(AckInterval);
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			throw new System.NotImplementedException();
		}
	}
}
