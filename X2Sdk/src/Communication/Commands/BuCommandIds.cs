/*
 * Numeric codes for BaseUnit commands and events, all 16-bit values in the 0x02xx range.
 * BuCommands casts them to ushort when sending.
 */
namespace X2Sdk.Communication.Commands
{
	enum BuCommandIds : ushort
	{
		GetVersion = 0x0201,
		ReadFile = 0x0202,
		StartOfFile = 0x0203,
		FileData = 0x0204,
		EndOfFile = 0x0205,
		OpenWrite = 0x0206,
		WriteNext = 0x0207,
		CloseFile = 0x0208,
		HostReady = 0x0209,
		DeviceReady = 0x020A,
		AsyncStartOfFile = 0x020B,
		AsyncFileData = 0x020C,
		AsyncEndOfFile = 0x020D,
		ProbeMode = 0x0212,
		SetAck = 0x021A,
		DebugMessage = 0x021B,
		Ack = 0x021D,

		Ping = 0x02f0,
		Pong = 0x02f1,
		LinkedOther = 0x02f2,
		SetAccessMode = 0x02f4
	}
}
