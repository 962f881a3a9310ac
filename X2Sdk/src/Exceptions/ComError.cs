/*
 * Communication error categories; the only value marks a scan timeout.
 */
namespace X2Sdk.Exceptions
{
	public enum ComError
	{
		ScanTimeOut,
	}
}
