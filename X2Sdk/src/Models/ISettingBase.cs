/*
 * Contract for a setting that exposes a key and a name as strings.
 */
namespace X2Sdk.Models
{
	public interface ISettingBase
	{
		string Key { get; }
		string Name { get; }
	}
}
