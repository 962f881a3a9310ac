/*
 * Assembles one incoming file from a start notice, data chunks and an end notice, appending each
 * chunk to a memory stream while updating a running CRC-32. The calls must come in that order:
 * data or end without a prior start raises ReadFileException, and any failure while handling data
 * cancels the transfer until the next start. At the end, the byte count must equal the announced
 * length, and the CRC must match unless the sender sent zero, which skips the check.
 */
using System;
using System.IO;
using System.Linq;
using NLog;
using X2Sdk.Communication.Utils;
using X2Sdk.Exceptions;

namespace X2Sdk.Communication.Files
{
	class ReadFileBuilder
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		private readonly MemoryStream fileMemoryStream;
		private readonly BinaryWriter fileBinaryWriter;
		private CrcCalculator.Crc32Calculator crc32Calculator;
		private bool hasStarted;
		private uint fileLength;
		private Guid id;

		public int BytesReceived
		{
			get
			{
				return (int)fileMemoryStream.Position;
			}
		}

		public ReadFileBuilder()
		{
			id = Guid.NewGuid();
			fileMemoryStream = new MemoryStream();
			fileBinaryWriter = new BinaryWriter(fileMemoryStream);
			hasStarted = false;
		}

		public void OnStartOfFile(uint lengthOfFile)
		{
			// Discards any partial data. SetLength(0) also moves the position back to 0, which
			// BytesReceived and the length check at the end rely on.
			fileMemoryStream.SetLength(0);
			fileLength = lengthOfFile;
			hasStarted = true;
			crc32Calculator = new CrcCalculator.Crc32Calculator();
		}

		public void OnFileData(byte[] fileData)
		{
			try
			{
				if (!hasStarted)
					throw new ReadFileException("FileData received while no transfer is ongoing.", FileError.Unknown);

				fileBinaryWriter.Write(fileData);
				crc32Calculator.UpdateCrc(fileData);
			}
			catch (Exception)
			{
				hasStarted = false;
				throw;
			}		
		}

		public byte[] OnEndOfFile(uint receivedCrc32)
		{
			// Clear flag for started file transfer
			if (!hasStarted)
				throw new ReadFileException("No StartOfFile before EndOfFile.", FileError.Unknown);
			hasStarted = false;

			// For example, an announced length of 100 with only 90 bytes written fails here with
			// ReadError before the CRC is checked.
			if (fileLength != fileMemoryStream.Position)
				throw new ReadFileException(String.Format("FileLength ({0}) does not match bytes received ({1}).", fileLength, fileMemoryStream.Position), FileError.ReadError);

			// Try to fetch file data
			var fileData = fileMemoryStream.ToArray();

			// Verify CRC
			var crc32 = crc32Calculator.GetCrc();
			if (receivedCrc32 != crc32 && receivedCrc32 != 0)
				throw new ReadFileException(String.Format("CRC mismatch (received CRC: {0:X}, calculated CRC: {1:X}).", receivedCrc32, crc32), FileError.CrcError);

			return fileData;
		}
	}
}
