/*
 * Builds the OpenWrite payload: the file name as UTF-8 bytes, then the file length as an unsigned
 * 32-bit value. This mirrors the layout AsyncStartOfFileParameters reads, where the name fills
 * every byte except the last four.
 */
using System.Text;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class OpenWriteParameters : ICommandParameters
	{
		public string FileName { get; set; }
		public uint FileLength { get; set; }

		public OpenWriteParameters(string fileName, uint fileLength)
		{
			FileName = fileName;
			FileLength = fileLength;
		}

		public void Serialize(EndianBinaryWriter writer)
		{
			var fileNameBytes = Encoding.UTF8.GetBytes(FileName);
			writer.Write(fileNameBytes);
			writer.Write(FileLength);
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			throw new System.NotImplementedException();
		}
	}
}
