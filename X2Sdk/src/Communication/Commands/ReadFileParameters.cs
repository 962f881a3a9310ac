/*
 * Payload for the ReadFile command: only the requested file name, encoded as UTF-8 bytes. A null
 * FileName makes Encoding.UTF8.GetBytes throw during serialization.
 */
using System;
using System.Text;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class ReadFileParameters : ICommandParameters
	{
		public string FileName { get; set; }

		public ReadFileParameters(string fileName)
		{
			FileName = fileName;
		}

		public void Serialize(EndianBinaryWriter writer)
		{
			var fileNameBytes = Encoding.UTF8.GetBytes(FileName);
			writer.Write(fileNameBytes);
		}

		public void Deserialize(EndianBinaryReader reader)
		{
			throw new NotImplementedException();
		}
	}
}
