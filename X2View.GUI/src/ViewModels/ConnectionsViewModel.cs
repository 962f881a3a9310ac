using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using X2View.Domain.InstrumentCommunication;
using X2View.Domain.Utilities;
using X2View.GUI.Dialogs;
using X2View.GUI.Properties;
using X2View.GUI.Utilities;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The connected-systems panel: the base unit and its probes, connecting by name, searching,
    /// disconnecting and the connection mode, the action button and dose bar, and the firmware
    /// update; AvailableUpdates lists the updates UpgradeWindow offers.
    /// </summary>
    public sealed class ConnectionsViewModel : ViewModelBase
    {
        public ConnectionsViewModel(IInstrumentController instrumentController, DoseBarViewModel doseBarViewModel)
        {
            InstrumentController = instrumentController;
            VmActions = new ActionsViewModel(instrumentController);
            VmDoseBar = doseBarViewModel;
            AvailableUpdates = new ObservableCollection<UpdateMetaData>();

            SearchCommand = new RelayCommand(param => instrumentController.SearchBaseUnits());
            ConnectCommand = new RelayCommand(param => Connect(param as string), param => param != null);
            DisconnectCommand = new RelayCommand(param => Disconnect());
            UpdateFirmwareCommand = new RelayCommand(param => OfferFirmwareUpdate(), param => IsConnected);
            InstallUpdateCommand = new RelayCommand(param => InstallUpdate((UpdateMetaData)param));

            // A remembered Bluetooth unit is connected to again once a search finds it.
            if (!BluetoothSettings.IsBlank())
                instrumentController.PreferredBaseUnitName = BluetoothSettings.Name;

            instrumentController.BaseunitsChanged += (sender, e) => OnPropertyChanged("BaseUnitNames");
            instrumentController.BaseUnitInitialized += () =>
            {
                BluetoothSettings.Save(instrumentController.ConnectionAddress, instrumentController.PreferredBaseUnitName);
                ConnectionFailure = null;
            };
            // The controller words its connection errors here. InstrumentFailure repeats each
            // failed (re)connection attempt, so it is shown in the panel's status line, not in a
            // dialog.
            instrumentController.LocalErrorOccurred += DialogManager.ShowErrorOnUiThread;
            instrumentController.InstrumentFailure += (sender, e) => ConnectionFailure = FailureStrings.GetString(
                e.Failure, e.ConnectionType, instrumentController.InstrumentStatus.InstrumentState, instrumentController.ConnectionMode);
        }

        public IInstrumentController InstrumentController { get; private set; }
        public ActionsViewModel VmActions { get; private set; }
        public DoseBarViewModel VmDoseBar { get; private set; }
        public ObservableCollection<UpdateMetaData> AvailableUpdates { get; private set; }

        public ICommand SearchCommand { get; private set; }
        public ICommand ConnectCommand { get; private set; }
        public ICommand DisconnectCommand { get; private set; }
        public ICommand UpdateFirmwareCommand { get; private set; }
        public ICommand InstallUpdateCommand { get; private set; }

        private string connectionFailure;

        /// <summary>
        /// The last failed connection attempt, in words; cleared once a unit is initialized.
        /// </summary>
        public string ConnectionFailure
        {
            get { return connectionFailure; }
            private set
            {
                connectionFailure = value;
                OnPropertyChanged("ConnectionFailure");
            }
        }

        private bool IsConnected
        {
            get { return InstrumentController.InstrumentStatus.InstrumentState == InstrumentStates.Connected; }
        }

        public ReadOnlyCollection<string> BaseUnitNames
        {
            get { return InstrumentController.BaseUnitNames; }
        }

        public IEnumerable<ConnectionMode> ConnectionModes
        {
            get { return (ConnectionMode[])Enum.GetValues(typeof(ConnectionMode)); }
        }

        /// <summary>
        /// The mode is stored, so the next start opens in it.
        /// </summary>
        public ConnectionMode ConnectionMode
        {
            get { return InstrumentController.ConnectionMode; }
            set
            {
                InstrumentController.ConnectionMode = value;
                Settings.Default.ConnectionMode = value.ToString();
                Settings.Default.Save();
                OnPropertyChanged("BaseUnitNames");
            }
        }

        /// <summary>
        /// The remembered unit's address goes with its name; any other name is connected by
        /// name alone.
        /// </summary>
        private void Connect(string name)
        {
            InstrumentController.ConnectBu(name, name == BluetoothSettings.Name ? BluetoothSettings.Addr : null);
        }

        /// <summary>
        /// A manual disconnect also forgets the remembered unit, so it is not connected again.
        /// </summary>
        private void Disconnect()
        {
            BluetoothSettings.Forget();
            InstrumentController.DisconnectBu();
        }

        /// <summary>
        /// The base unit tells whether it takes an update; the update file is chosen here and
        /// offered in UpgradeWindow.
        /// </summary>
        private void OfferFirmwareUpdate()
        {
            try
            {
                var check = InstrumentController.UpdatePossible();
                var error = check.Item as UpdateCheckError;
                if (error != null)
                {
                    DialogManager.ShowErrorOnUiThread(error.Value);
                    return;
                }
            }
            catch (Exception exception)
            {
                DialogManager.ShowErrorOnUiThread(exception.Message);
                return;
            }

            var dialog = new OpenFileDialog { Filter = "Update (*.zip)|*.zip" };
            if (dialog.ShowDialog() != true)
                return;

            AvailableUpdates.Add(new UpdateMetaData { FileName = dialog.FileName });
            new UpgradeWindow(Application.Current.MainWindow) { DataContext = this }.ShowDialog();
            AvailableUpdates.Clear();
        }

        private void InstallUpdate(UpdateMetaData update)
        {
            InstrumentController.UpdateFirmwareVersion(File.OpenRead(update.FileName));
            ProgressManager.Show(Application.Current.MainWindow, update.Name, true, true);
        }
    }

    /// <summary>
    /// One update offered in UpgradeWindow: a firmware file for the base unit.
    /// </summary>
    public sealed class UpdateMetaData
    {
        public string FileName { get; set; }

        public string Name
        {
            get { return Path.GetFileName(FileName); }
        }
    }
}
