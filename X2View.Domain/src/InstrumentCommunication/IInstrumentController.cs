using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using X2View.Domain.Session;
using X2View.Domain.Utilities;

namespace X2View.Domain.InstrumentCommunication
{
    /// <summary>
    /// Controls the connection to the base unit, its probes, stored sessions, firmware and survey
    /// measurements, and raises events on failures and state changes.
    /// </summary>
    public interface IInstrumentController
        : IThreadHandler, IDisposable, INotifyPropertyChanged
    {
        event Action<string> LocalErrorOccurred;
        event EventHandler<InstrumentFailureArgs> InstrumentFailure;
        event EventHandler CapabilityChanged;
        event EventHandler BaseunitsChanged;
        event Action BaseUnitInitialized;
        event Action<ConnectionState> ConnectionStateChanged;
        event Action<SurveyModeChangedArgs> SurveyModeChanged;
        event Action<DoseBarChangedArgs> DoseBarChanged;

        InstrumentStatus InstrumentStatus { get; }
        ObservableCollection<ProbeStatus> ProbeStatus { get; }
        /// <summary>
        /// Raw identification bytes as read from the instrument.
        /// </summary>
        byte[] InstrumentInfo { get; }
        int PcInterfaceGeneration { get; }

        /// <summary>
        /// Firmware of the X2View base unit. Don't confuse it
        /// with firmware within X2
        /// </summary>
        BuFirmware InstrumentFirmware { get; }
        /// <summary>
        /// Identity of the X2View base unit.
        /// </summary>
        Identity InstrumentIdentity { get; }

        /// <summary>
        /// Connects to the named base unit at the given address.
        /// </summary>
        void ConnectBu(string name,string address);

        /// <summary>
        /// Connection Mode Setting
        /// </summary>
        string PreferredBaseUnitName { get; set; }

        void DisconnectBu();
        /// <summary>
        /// Tells whether the current connection mode is in use, as opposed to only being supported.
        /// </summary>
        bool HasActiveConnectionMode { get; }
        bool HasCapableConnectionMode { get; }
        ConnectionMode ConnectionMode { get; set; }
        ReadOnlyCollection<string> BaseUnitNames { get; }
        /// <summary>
        /// Null when no sensor interface generation is known.
        /// </summary>
        int? SensorInterfaceGeneration { get; }

        /// <summary>
        /// Retrieve Probe settings correspondig to all the detectors attached to the Base Unit.
        /// This method MUST be called every time the base unit is connected.
        /// </summary>
        /// <returns>Settings for the probe attached to the Base Unit</returns>
        ProbeSettings GetProbeSettings();

        /// <summary>
        /// Set all the probe settings at once on the Base Unit's Programmable location.
        /// </summary>
        /// <param name="settings"></param>
        void SetProbeSettings( ProbeSettings settings );

        /// <summary>
        /// Get the Ids of measurements in the base unit
        /// </summary>
        /// <returns></returns>
        ReadOnlyCollection<KeyValuePair<string, DateTime>> GetSessionList();

        /// <summary>
        /// Get the measurements from a session in the base unit
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        SimpleSession GetSession( string sessionId );
        /// <summary>
        /// Downloads the chosen measurements from the base unit; progress and completion come
        /// through IThreadHandler.
        /// </summary>
        void RetrieveMeasurements( List<MeasurementIdentifyer> selectedMeasurements );
        /// <summary>
        /// Sends a firmware image from an open file to the base unit.
        /// </summary>
        void UpdateFirmwareVersion( FileStream file );
        /// <summary>
        /// Checks whether a firmware update can be done before UpdateFirmwareVersion is called.
        /// </summary>
        UpdateCheck UpdatePossible();
        string ReadLogCat();
        MemoryStream ReadCrashLogs();
        void StoreMeasurement();
        void SearchBaseUnits();
        string ConnectionAddress { get; }
        bool IsConnectedToSurvey { get; }
        void StartSurvey();
        void StopSurvey();
        bool IsSurveyMeasureOngoing { get; }
        SurveyMode CurrentSurveyMode { get; }

        /// <summary>
        /// Zero adjust and zero reset match the ZeroAdjust and ZeroReset trigger modes of
        /// SurveyTrigMode.
        /// </summary>
        void ZeroAdjust();
        void ZeroReset();
        /// <summary>
        /// Units of the connected sensors, keyed by sensor.
        /// </summary>
        Dictionary<string, string> ConnectedSensorUnits { get; }
    }

    /// <summary>
    /// How a survey measurement is started: automatically, by hand, or as a zero adjust or zero
    /// reset.
    /// </summary>
    public enum SurveyTrigMode
	{
		Auto,
		Manual,
		ZeroAdjust,
		ZeroReset
	}

    public enum SurveyState
	{
		Idle,
		Measuring
	}

	public enum InstrumentStates
	{
		Disconnected,
		Connecting,
		Connected
	}

    /// <summary>
    /// Reasons carried by InstrumentFailure when connecting fails.
    /// </summary>
    public enum Failure
    {
        AlreadyConnected,
        ScanningProcessTimedout,
        BaseunitDistantOrAdapterNotAttached,
        BaseunitConnectedOtherPcBth,
        ConnectionFailUnknownReason,
        BluetoothErrorConnectionFailedUnknownReason,
        BaseUnitNotCompatibleWithX2View
    }

    public enum ConnectionType { Usb,Bluetooth,Ethernet,None }

    /// <summary>
    /// Ethernet is a mode of its own; Normal covers the other connection types.
    /// </summary>
    public enum ConnectionMode { Normal, Ethernet }

    /// <summary>
    /// Passed through ConnectionStateChanged as the link to the base unit changes.
    /// </summary>
    public enum ConnectionState
    {
        Inactive, //When not connected to a BU
        Scanning, //When scanning for adapters
        Connecting, //When requested to connect to the 441 BU via BTH or USB which is waiting to be served
        Connected,
        WaitingForApps, //When connected to a BU that has not finished its initialization
        Standby,
        Undefined //All cases when things do not seem to work
    }
}
