/*
 * Four SurveyTrigMode values: Auto, Manual, ZeroAdjust and ZeroReset.
 */
namespace X2Sdk.Models
{
	public enum SurveyTrigMode
	{
		Auto,
		Manual,
		ZeroAdjust,
		ZeroReset
	}
}
