/*
 * Lists three measurement kinds: Template, Progressed and Completed.
 */
namespace X2Sdk.Models
{
	public enum MeasurementType
	{
		Template,
		Progressed,
		Completed
	}
}
