/*
 * Carries the signed one-byte mode sent with SetAccessMode. Serialize uses the writer's sbyte
 * overload, so negative modes keep their two's-complement byte.
 */
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class SetAccessModeParameters : ICommandParameters
	{
		public sbyte Mode { get; set; }

		public SetAccessModeParameters(sbyte mode)
		{
			Mode = mode;
		}

		public void Serialize(EndianBinaryWriter writer)
		{
			writer.Write(Mode);
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			throw new System.NotImplementedException();
		}
	}
}
