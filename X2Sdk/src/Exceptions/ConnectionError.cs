/*
 * Categories of connection failure, including an Unknown fallback for other cases.
 */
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
