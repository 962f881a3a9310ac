using X2Sdk.Communication.General;

namespace X2Sdk.Exceptions
{
	public enum ComError
	{
		ScanTimeOut,
	}
}
