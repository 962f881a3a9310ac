/*
 * Minimal view of a base unit found by discovery, exposing only its name.
 */
namespace X2Sdk.Interfaces
{
	public interface IDiscoveredBaseUnit
	{
		string Name { get; }
	}
}
