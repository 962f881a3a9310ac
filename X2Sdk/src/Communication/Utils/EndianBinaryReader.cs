using System;
using System.IO;

namespace X2Sdk.Communication.Utils
{
	/// <summary>
	/// Reads the values of one message payload in the given byte order.
	/// </summary>
	class EndianBinaryReader
	{
		private readonly byte[] buffer;
		private readonly Endianness endianness;

		public EndianBinaryReader(byte[] buffer, Endianness endianness)
		{
			this.buffer = buffer;
			this.endianness = endianness;
		}

		/// <summary>
		/// The number of bytes in the payload.
		/// </summary>
		public long Length { get { return buffer.Length; } }

		/// <summary>
		/// The number of bytes read so far.
		/// </summary>
		public long Position { get; private set; }

		public byte ReadByte()
		{
			return ReadBytes(1)[0];
		}

		public ushort ReadUInt16()
		{
			return (ushort)ReadNumber(2);
		}

		public uint ReadUInt32()
		{
			return (uint)ReadNumber(4);
		}

		/// <summary>
		/// Throws EndOfStreamException when fewer than count bytes are left.
		/// </summary>
		public byte[] ReadBytes(int count)
		{
			if (count < 0 || Position + count > buffer.Length)
				throw new EndOfStreamException(String.Format("Cannot read {0} bytes at {1} of {2}.", count, Position, buffer.Length));

			var bytes = new byte[count];
			Array.Copy(buffer, Position, bytes, 0, count);
			Position += count;
			return bytes;
		}

		private ulong ReadNumber(int size)
		{
			var bytes = ReadBytes(size);
			ulong value = 0;
			for (int i = 0; i < size; i++)
			{
				var b = endianness == Endianness.Little ? bytes[size - 1 - i] : bytes[i];
				value = (value << 8) | b;
			}
			return value;
		}
	}
}
