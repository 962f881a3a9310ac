namespace X2Sdk.Communication.Utils
{
	/// <summary>
	/// The unit's CRC-32: the common reflected CRC-32 (polynomial 0x04C11DB7, start and final XOR
	/// 0xFFFFFFFF), so "123456789" gives 0xCBF43926 and an empty file gives 0.
	/// </summary>
	static class CrcCalculator
	{
		private static readonly uint[] table = CreateTable();

		public static uint CalculateCrc32(byte[] data)
		{
			var calculator = new Crc32Calculator();
			calculator.UpdateCrc(data);
			return calculator.GetCrc();
		}

		private static uint[] CreateTable()
		{
			var result = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				var c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				result[n] = c;
			}
			return result;
		}

		/// <summary>
		/// Takes the data in parts; the result equals the one-shot CRC of the parts joined.
		/// </summary>
		public class Crc32Calculator
		{
			private uint crc = 0xFFFFFFFF;

			public void UpdateCrc(byte[] data)
			{
				foreach (var b in data)
					crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
			}

			public uint GetCrc()
			{
				return crc ^ 0xFFFFFFFF;
			}
		}
	}
}
