/*
 * Lists four sensor states, from Ready through NotReady and Disconnected to Failed.
 */
namespace X2Sdk.Models
{
	public enum SensorStatus
	{
		Ready,
		NotReady,
		Disconnected,
		Failed
	}
}
