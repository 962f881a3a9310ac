/*
 * Contract for command payloads: each writes itself to an EndianBinaryWriter and reads itself back
 * from an EndianBinaryReader.
 */
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Hid
{
	interface ICommandParameters
	{
		void Serialize(EndianBinaryWriter writer);
		void Deserialize(EndianBinaryReader reader);
	}
}
