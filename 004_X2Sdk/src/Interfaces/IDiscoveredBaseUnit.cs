using X2Sdk.Communication.Bt;
using X2Sdk.Communication.R232;
using X2Sdk.Communication.Usb;

namespace X2Sdk.Interfaces
{
	public interface IDiscoveredBaseUnit
	{
		string Name { get; }
	}
}
