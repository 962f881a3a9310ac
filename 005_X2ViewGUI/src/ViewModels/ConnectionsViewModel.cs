using System.Collections.ObjectModel;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The connected-systems panel; AvailableUpdates lists the updates UpgradeWindow offers.
    /// </summary>
    public sealed class ConnectionsViewModel : ViewModelBase
    {
        public ConnectionsViewModel()
        {
            AvailableUpdates = new ObservableCollection<UpdateMetaData>();
        }

        public ObservableCollection<UpdateMetaData> AvailableUpdates { get; private set; }
    }

    /// <summary>
    /// One update offered in UpgradeWindow.
    /// </summary>
    public sealed class UpdateMetaData
    {
    }
}
