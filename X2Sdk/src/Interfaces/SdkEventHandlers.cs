/*
 * Delegates for public callbacks: progress on a named file as a current value against a maximum, a
 * whole received file, and the base units a search found.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace X2Sdk.Interfaces
{
	public delegate void FileProgressEventHandler(string fileName, int currentProgress, int maxProgress);
	public delegate void FileReceivedEventHandler(string fileName, byte[] fileData);

	public delegate void SearchFinishedHandler(ReadOnlyCollection<IDiscoveredBaseUnit> baseUnits);
}
