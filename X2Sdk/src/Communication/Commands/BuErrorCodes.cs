/*
 * Byte-sized error codes from the BaseUnit. BuCommands.WriteFile retries once when it receives
 * Busy.
 */
using X2Sdk.Communication.Hid;

namespace X2Sdk.Communication.Commands
{
	enum BuErrorCodes : byte
	{
		NoError = 0,
		CmdNotImplemented = 1,
		CmdDoesNotExist = 2,
		Busy = 3,
		FileDoesNotExist = 4,
		EmptyFile = 5,
		FileWriteError = 6,
	}
}
