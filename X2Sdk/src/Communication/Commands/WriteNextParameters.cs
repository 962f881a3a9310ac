/*
 * Carries one data chunk of a file upload. Serialize writes FileData as given, and FileWriter
 * sizes each chunk to fit one output report.
 */
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class WriteNextParameters : ICommandParameters
	{
		public byte[] FileData { get; set; }

		public WriteNextParameters(byte[] fileData)
		{
			FileData = fileData;
		}

		public void Serialize(EndianBinaryWriter writer)
		{
			writer.Write(FileData);
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			throw new System.NotImplementedException();
		}
	}
}
