/*
 * Two survey states: Idle and Measuring.
 */
namespace X2Sdk.Models
{
	public enum SurveyState
	{
		Idle,
		Measuring
	}
}
