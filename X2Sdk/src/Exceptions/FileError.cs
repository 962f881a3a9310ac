/*
 * File transfer error categories; ReadFileBuilder raises ReadError, CrcError and Unknown.
 */
namespace X2Sdk.Exceptions
{
	public enum FileError
	{
		NotFound,
		EmptyFile,
		ReadError,
		WriteError,
		CrcError,
		Unknown
	}
}
