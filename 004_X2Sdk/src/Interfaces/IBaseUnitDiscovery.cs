using System;
using System.IO.Ports;
using System.Windows.Threading;
using X2Sdk.Communication.Bt;
using X2Sdk.Communication.R232;
using X2Sdk.Communication.Usb;

namespace X2Sdk.Interfaces
{
	public interface IBaseUnitDiscovery
	{
		bool IsSearching { get; }
		Type DiscoveredBaseUnitType { get; }

		void StartSearch(Dispatcher dispatcher);
		void CancelSearch();

		event SearchFinishedHandler SearchFinished;
	}
}
