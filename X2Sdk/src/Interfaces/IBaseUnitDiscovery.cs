/*
 * Contract for searching for base units: a search starts with a dispatcher, can be cancelled, and
 * ends with SearchFinished listing what was found.
 */
using System;
using System.IO.Ports;
using System.Windows.Threading;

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
