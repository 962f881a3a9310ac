/*
 * Two sensor kinds: Intermittent and Continuous.
 */
namespace X2Sdk.Models
{
	public enum SensorType
	{
		Intermittent,
		Continuous,
	}
}
