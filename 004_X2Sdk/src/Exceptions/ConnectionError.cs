using X2Sdk.Communication.General;

namespace X2Sdk.Exceptions
{
	public enum ConnectionError
	{
		AlreadyConnected,
		Unknown,
		BaseunitDistantOrAdapterNotAttached,
		BaseunitConnectedOtherPcBth,
	}
}
