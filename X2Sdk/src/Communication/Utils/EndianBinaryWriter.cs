using System.IO;

namespace X2Sdk.Communication.Utils
{
	/// <summary>
	/// Writes the values of one message payload in the given byte order.
	/// </summary>
	class EndianBinaryWriter
	{
		private readonly MemoryStream stream = new MemoryStream();
		private readonly Endianness endianness;

		public EndianBinaryWriter(Endianness endianness)
		{
			this.endianness = endianness;
		}

		public void Write(byte value)
		{
			stream.WriteByte(value);
		}

		public void Write(sbyte value)
		{
			stream.WriteByte((byte)value);
		}

		public void Write(ushort value)
		{
			WriteNumber(value, 2);
		}

		public void Write(uint value)
		{
			WriteNumber(value, 4);
		}

		public void Write(byte[] value)
		{
			stream.Write(value, 0, value.Length);
		}

		/// <summary>
		/// The bytes written so far.
		/// </summary>
		public byte[] ToArray()
		{
			return stream.ToArray();
		}

		private void WriteNumber(ulong value, int size)
		{
			for (int i = 0; i < size; i++)
			{
				var shift = 8 * (endianness == Endianness.Little ? i : size - 1 - i);
				stream.WriteByte((byte)(value >> shift));
			}
		}
	}
}
