/*
 * Carries the single byte sent with ProbeMode. Serialize writes Mode as one byte, so any value
 * from 0 to 255 fits.
 */
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class ProbeModeParameters : ICommandParameters
	{
		public byte Mode { get; set; }

		public ProbeModeParameters(byte mode)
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
