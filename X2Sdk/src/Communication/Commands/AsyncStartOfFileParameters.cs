using System.Text;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils;

namespace X2Sdk.Communication.Commands
{
	class AsyncStartOfFileParameters : ICommandParameters
	{
		public string FileName { get; set; }
		public uint FileLength { get; set; }

		public void Serialize(EndianBinaryWriter writer)
		{
			throw new System.NotImplementedException();
		}

		/// <summary>
		/// The layout is a UTF-8 name followed by a 4-byte length, so the name is everything except
		/// the last 4 bytes. With 4 bytes or fewer, both fields keep their defaults.
		/// </summary>
		public void Deserialize(EndianBinaryReader reader)
		{
			// Amount of byte included in the message
			var length = reader.Length - reader.Position;

			// Check if it contains a file name
			if (length <= 4)
				return;

			// Get filename
			var fileNameBytes = reader.ReadBytes((int) length - 4);
			FileName = Encoding.UTF8.GetString(fileNameBytes);

			// Get file length
			FileLength = reader.ReadUInt32();
		}
	}
}
