/*
 * Connects the application to a base unit through the X2 SDK and relays what the unit reports to
 * the session and the UI. A BuConnectionHandler owns the link. Its connect, disconnect, failure,
 * state and capability events are handled here, and most are re-raised on the UI dispatcher with
 * BeginInvoke. After a connect, InitBaseUnit runs on a background worker: it checks the PC
 * interface generation, hooks sensor and measurement events, reads the base unit icon and metadata
 * files, and only then marks the unit Connected. Connected sensors are mirrored in the ProbeStatus
 * collection, and incoming measurements go to the X2SessionController after their icon and panel
 * layout are ensured. Stored sessions are read on request, while measurement retrieval and
 * firmware upload run through DoWork and report progress through BackgroundWorker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using X2Sdk.Constants;
using X2Sdk.Devices;
using X2Sdk.Models;
using X2Sdk.Translators;
using X2View.Domain.Session;
using X2View.Domain.Utilities;
using X2View.Language;
using Measurement = X2Sdk.Models.Measurement;
using MeasurementSession = X2Sdk.Models.MeasurementSession;
using Sensor = X2Sdk.Devices.Sensor;
using SimpleSession = X2View.Domain.Session.SimpleSession;
using X2Measurement = X2View.Domain.Session.X2Measurement;
using SurveySensor = X2Sdk.Devices.SurveySensor;

namespace X2View.Domain.InstrumentCommunication
{
    /// <summary>
    /// ADR that uses X2 SDK for all communication.
    /// </summary>
    public sealed class X2ControllerSDK :
        ThreadHandler,
        IInstrumentController, IThreadHandler, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// Cast from the domain's controller in the constructor, so a domain holding another
        /// controller type makes construction throw InvalidCastException. Measurements, icons and
        /// panel layouts go to it, and its Session is checked so each sensor key gets its icon and
        /// layout once.
        /// </summary>
        private readonly X2SessionController sessionController;
        /// <summary>
        /// Static, so AddIcon is serialized across all instances. That method can be reached from
        /// the background InitBaseUnit thread and from dispatcher-thread handlers.
        /// </summary>
        private static readonly object mutex = new object();
        private BuConnectionHandler buConnectionHandler;
        /// <summary>
        /// The same object is passed to the BuConnectionHandler constructor, so both sides read and
        /// change one state, name and icon. It is exposed as InstrumentStatus.
        /// </summary>
        private InstrumentStatus instrumentStatus;
        /// <summary>
        /// Cached copy that InstrumentFirmware hands back while the unit's firmware name and
        /// version code stay the same.
        /// </summary>
        private BuFirmware lastFirmware;
        /// <summary>
        /// Cached copy that InstrumentIdentity hands back while the unit's UniqueId stays the same.
        /// </summary>
        private Identity lastIdentity;
        private const string propertyProbeStatus = "ProbeStatus";
        /// <summary>
        /// Dispatcher of the main application thread. Events are queued on it with BeginInvoke, so
        /// subscribers run later on that thread and the raising thread does not wait. The survey
        /// handlers check it for null and drop their event when it is missing.
        /// </summary>
        private Dispatcher dispatcher;
        /// <summary>
        /// Starts as Manual and Idle and only changes when a survey sensor reports a mode change.
        /// IsSurveyMeasureOngoing reads it instead of asking the sensor.
        /// </summary>
        private SurveyMode latestSurveyMode = new SurveyMode(SurveyTrigMode.Manual, SurveyState.Idle);
        /// <summary>
        /// Unlike the other events, this one is raised directly on whatever thread hit the error,
        /// which may be the InitBaseUnit worker.
        /// </summary>
        public event Action<string> LocalErrorOccurred;
        public event EventHandler<InstrumentFailureArgs> InstrumentFailure;
        public event EventHandler CapabilityChanged;
        public event EventHandler BaseunitsChanged;
        public event Action BaseUnitInitialized;
        public event Action<ConnectionState> ConnectionStateChanged;
        public event Action<SurveyModeChangedArgs> SurveyModeChanged;
        public event Action<DoseBarChangedArgs> DoseBarChanged;

        public bool HasActiveConnectionMode
        {
            get { return buConnectionHandler.Active; }
        }

        public bool HasCapableConnectionMode
        {
            get { return buConnectionHandler.Capable; }
        }

        /// <summary>
        /// The null-conditional chain makes this null while no base unit is connected, instead of
        /// throwing.
        /// </summary>
        public Dictionary<string, string> ConnectedSensorUnits
        {
            get { return buConnectionHandler?.ConnectedBu?.UnitsKeyValue; }
        }

        public ReadOnlyCollection<string> BaseUnitNames
        {
            get { return buConnectionHandler.BaseUnitNames; }
        }

        /// <summary>
        /// Creates a new instance of the ADR Controller.
        /// </summary>
        /// <param name="x2Domain">ADR Model Domain</param>
        /// <param name="dispatcher">Dispatcher from the 'main' application thread</param>
        /// <param name="initialConnectionMode">Mode to connect using initially, during application startup.</param>
        public X2ControllerSDK(X2Domain x2Domain, Dispatcher dispatcher, ConnectionMode initialConnectionMode)
        {
            sessionController = (X2SessionController)x2Domain.SessionController;

            this.dispatcher = dispatcher;
            // Starts Disconnected with the base unit key. IsBaseunit later compares device keys
            // against this Key to tell the base unit icon from sensor icons.
            instrumentStatus = new InstrumentStatus
                                  {
                                      InstrumentState = InstrumentStates.Disconnected,
                                      Key = DeviceConstants.KeyBaseUnit,
                                      ConnectionType = ConnectionType.None,
                                      Name = string.Empty
                                  };
            // Created before the handler's events are hooked, so every event handler below can
            // rely on a non-null collection.
            ProbeStatus = new ObservableCollection<ProbeStatus>();

            // setup buConnectionHandler
            buConnectionHandler = new BuConnectionHandler(dispatcher, initialConnectionMode, instrumentStatus);
            // Every connection change reaches this class through these subscriptions; Dispose
            // removes only the connect and disconnect ones.
            buConnectionHandler.BuConnected += buConnectionHandler_BuConnected;
            buConnectionHandler.BuDisconnected += buConnectionHandler_BuDisconnected;
            buConnectionHandler.ConnectionStateChanged += BuConnectionHandlerOnConnectionStateChanged;
            buConnectionHandler.ConnectionFailed += BuConnectionHandlerOnConnectionFailed;
            buConnectionHandler.BaseunitsChanged += BuConnectionHandlerOnBaseunitsChanged;
            buConnectionHandler.CapabilityChanged += BuConnectionHandlerOnCapabilityChanged;
        }

        private void BuConnectionHandlerOnCapabilityChanged(object sender, EventArgs eventArgs)
        {
            OnCapabilityChanged(sender, eventArgs);
        }

        /// <summary>
        /// The null check reads the event when the failure occurs. BeginInvoke then queues the
        /// delegate with its sender and args for the dispatcher thread, so subscribers run after
        /// this method has returned.
        /// </summary>
        private void OnCapabilityChanged(object sender, EventArgs eventArgs)
        {
            if (CapabilityChanged == null)
                return;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, CapabilityChanged, sender, eventArgs);
        }

        private void BuConnectionHandlerOnBaseunitsChanged(object sender, EventArgs eventArgs)
        {
            OnBaseunitsChanged(sender, eventArgs);
        }

        private void OnBaseunitsChanged(object sender, EventArgs eventArgs)
        {
            if (BaseunitsChanged == null)
                return;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, BaseunitsChanged, sender, eventArgs);
        }

        /// <summary>
        /// Bluetooth failures always raise InstrumentFailure. A user message is also raised, but
        /// only when the unit had been connected before. For other connection types no
        /// InstrumentFailure is raised, and only a generic message is produced.
        /// </summary>
        private void BuConnectionHandlerOnConnectionFailed(object sender, InstrumentFailureArgs instrumentFailureArgs)
        {
            if (instrumentFailureArgs.ConnectionType == ConnectionType.Bluetooth)
            {
                OnInstrumentFailure(sender, instrumentFailureArgs);

                if (instrumentFailureArgs.WasConnected)
                {
                    // The text is looked up for the Connected state and the current mode. When no
                    // text exists, the exception's own message is used.
                    string failureString = FailureStrings.GetString(
                        instrumentFailureArgs.Failure, ConnectionType.Bluetooth, InstrumentStates.Connected,
                        ConnectionMode);

                    if (string.IsNullOrEmpty(failureString))
                        failureString = instrumentFailureArgs.Exception.Message;

                    NotifyLocalErrorOccurred(
                        instrumentFailureArgs.Exception,
                        failureString);
                }
            }
            else
            {
                // Kept for every failure except ConnectionFailUnknownReason, which gets the
                // translated connect-failure text.
                string failureString = "Undefined error";
                var failure = instrumentFailureArgs.Failure;

                if (failure == Failure.ConnectionFailUnknownReason)
                {
                    failureString = Strings.X2Controller_base_unit_connect_fail;
                }

                NotifyLocalErrorOccurred(instrumentFailureArgs.Exception, failureString);
            }
        }

        private void OnInstrumentFailure(object sender, InstrumentFailureArgs instrumentFailureArgs)
        {
            if (InstrumentFailure == null)
                return;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, InstrumentFailure, sender, instrumentFailureArgs);
        }

        private void BuConnectionHandlerOnConnectionStateChanged(ConnectionState connectionState)
        {
            OnConnectionStateChanged(connectionState);
        }

        private void OnConnectionStateChanged(ConnectionState connectionState)
        {
            if (ConnectionStateChanged == null) return;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, ConnectionStateChanged, connectionState);
        }

        /// <summary>
        /// Marks the unit disconnected and drops every probe. It also removes a trailing incomplete
        /// measurement, so a reading cut off by the lost link does not stay in the session.
        /// </summary>
        private void buConnectionHandler_BuDisconnected(object sender, EventArgs e)
        {
            instrumentStatus.InstrumentState = InstrumentStates.Disconnected;
            ProbeStatus.Clear();
            NotifyPropertyChanged(propertyProbeStatus);

            RemoveLastIncompleteMeasurement();
        }

        /// <summary>
        /// The connection type is not used. Initialization runs on a worker so the reads from the
        /// unit do not block the caller.
        /// </summary>
        private void buConnectionHandler_BuConnected(ConnectionType connectionType)
        {
            DoWork(InitBaseUnit);  // Starts a background thread, doesn't block.
        }

        /// <summary>
        /// Evaluate the compatibility between the pc interface generation of the base unit and the source.
        /// </summary>
        /// <param name="buGeneration"></param>
        /// <param name="x2ViewGeneration"></param>
        /// <returns>True if the generations are compatible, otherwise false</returns>
        public static bool AreCompatiblePcInterfaceGenerations(int buGeneration, int x2ViewGeneration)
        {
            // Equal generations are compatible, and so is a generation 3 unit with generation 4
            // here. For example, (4,4) and (3,4) return true, while (4,3) and (2,4) return false.
            if (buGeneration == x2ViewGeneration)
            {
                return true;
            }
            if (buGeneration == 3 && x2ViewGeneration == 4)
            {
                return true;
            }
            return false;
        }

        // ADR Controller Interface

        public ConnectionMode ConnectionMode
        {
            get
            {
                return buConnectionHandler.CurrentConnectionMode;
            }
            set
            {
                // An unchanged value returns early, so no PropertyChanged is raised and the
                // handler is not touched.
                if (value == buConnectionHandler.CurrentConnectionMode)
                    return;

                buConnectionHandler.CurrentConnectionMode = value;
                NotifyPropertyChanged("ConnectionMode");
            }
        }

        private void InitBaseUnit()
        {
            // A unit that reports no PC interface generation is treated as incompatible. The status
            // changes to Disconnected and the link is closed; no SDK events have been hooked yet.
            if (
                !buConnectionHandler.ConnectedBu.Firmware.PcInterfaceGeneration.HasValue
                || !AreCompatiblePcInterfaceGenerations(buConnectionHandler.ConnectedBu.Firmware.PcInterfaceGeneration.Value, PcInterfaceGeneration)
                )
            {
                instrumentStatus.InstrumentState = InstrumentStates.Disconnected;
                buConnectionHandler.Disconnect();
                NotifyLocalErrorOccurred(new ApplicationException(),
                        Strings.X2Controller_OnInitCompleted_Base_unit_not_compatible_with_X2_View);
                return;
            }

            // Any exception from the steps below disconnects the unit, so a half-initialized unit
            // never reaches the Connected state.
            try
            {
                // Events are hooked before existing sensors are replayed, so a sensor reported
                // while the loop runs still reaches the same handler.
                buConnectionHandler.ConnectedBu.SensorConnected += ConnectedBuSensorConnected;
                buConnectionHandler.ConnectedBu.SensorDisconnected += ConnectedBuSensorDisconnected;
                buConnectionHandler.ConnectedBu.MeasurementReceived += ConnectedBuOnMeasurementReceived;

                // Sensors already present on the unit are passed through the same handler that
                // SensorConnected uses, so each gets a ProbeStatus entry and its event
                // subscriptions.
                foreach (var sensor in buConnectionHandler.ConnectedBu.Sensors)
                {
                    ConnectedBuSensorConnected(sensor);
                }

                // The file name comes from IconPngVirtualFileName formatted with the base unit
                // key. AddIcon puts the decoded image on instrumentStatus, not into the session.
                var bytes = buConnectionHandler.Connection.ReadFile(string.Format(Constants.IconPngVirtualFileName,
                                                                                 DeviceConstants.KeyBaseUnit));
                AddIcon(bytes, DeviceConstants.KeyBaseUnit);


                // Reads every metadata file into one zip. A failed read throws into the catch
                // below.
                InstrumentInfo = ReadZippedMetaFiles();

                instrumentStatus.Name = buConnectionHandler.ConnectedBu.Identity.Name;
                // Set last, so a Connected state means every step above succeeded;
                // BaseUnitInitialized is only queued after that.
                instrumentStatus.InstrumentState = InstrumentStates.Connected;
                OnBaseUnitInitialized();
            }
            catch (Exception e)
            {
                buConnectionHandler.Disconnect(); // Will call buConnectionHandler_BuDisconnected in this class
                NotifyLocalErrorOccurred(e, Strings.X2Controller_base_unit_connect_fail);
            }
        }

        private void OnBaseUnitInitialized()
        {
            if (BaseUnitInitialized == null)
                return;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, BaseUnitInitialized);
        }

        private void ConnectedBuOnMeasurementReceived(Measurement measurement)
        {
            // The icon and panel layout are ensured before the measurement is added, so the
            // session already has them when the measurement arrives.
            UpdateIconAndPanelForMeasurement(measurement);

            sessionController.AddMeasurement(measurement.ParseMeasurementFromBaseUnit(), true);
        }

        private void UpdateIconAndPanelForMeasurement(Measurement measurement)
        {
            // An icon is only fetched when the session has none for the sensor key. Likewise, a
            // layout is read from the connected unit and parsed only when the session lacks one.
            // Live and retrieved measurements both pass through here.
            if (!sessionController.Session.HasDetectorIcon(measurement.SensorKey))
                GetAndAddIcon(measurement.SensorKey);

            if (!sessionController.Session.HasPanelLayout(measurement.SensorKey))
                sessionController.AddPanelLayout(
                    buConnectionHandler.ConnectedBu.GetPanelLayout(measurement.SensorKey).ParsePanelLayoutFromBaseUnit());
        }

        private void ConnectedBuSensorDisconnected(Sensor sensor)
        {
            // Removes exactly the handlers that ConnectedBuSensorConnected added, including the
            // survey events for a SurveySensor.
            sensor.PropertyChanged -= SensorPropertyChanged;
            var surveySensor = sensor as SurveySensor;
            if (surveySensor != null)
            {
                surveySensor.SurveyModeChanged -= SurveySensorOnSurveyModeChanged;
                surveySensor.SurveyScaleChanged -= SurveySensorOnSurveyScaleChanged;
            }

            ProbeStatus probe = GetProbe(sensor.Key);

            // With no probe for the key, the method returns before raising PropertyChanged and
            // before trimming an incomplete measurement.
            if (probe == null)
                return;

            ProbeStatus.Remove(probe);
            
            NotifyPropertyChanged(propertyProbeStatus);

            RemoveLastIncompleteMeasurement();
        }

        private void ConnectedBuSensorConnected(Sensor sensor)
        {
            // ProbeStatus is an ObservableCollection that the UI reads, so changes to it are made
            // on the dispatcher thread. InitBaseUnit calls this from a background thread, so the
            // call is queued there with a priority-first BeginInvoke (Mono's WindowsBase has no
            // working synchronous Invoke) and the probe appears once the dispatcher runs it.
            // Without a dispatcher it runs on the calling thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal,
                    new Action(
                        () => ConnectedBuSensorConnected(sensor)));
                return;
            }

            // A sensor whose key already has a probe keeps that entry: only its status is
            // refreshed, and its settings are not parsed again.
            string sensorKey = sensor.Key;
            ProbeStatus probe = GetProbe(sensorKey);

            sensor.PropertyChanged += SensorPropertyChanged;
            var surveySensor = sensor as SurveySensor;
            if (surveySensor != null)
            {
                surveySensor.SurveyModeChanged += SurveySensorOnSurveyModeChanged;
                surveySensor.SurveyScaleChanged += SurveySensorOnSurveyScaleChanged;
            }

            if (probe == null)
            {
                // A new probe gets both status and parsed settings before it is added, so the UI
                // never sees it without them.
                probe = new ProbeStatus();
                probe.UpdateStatus(sensor);
                probe.UpdateSettings(ParseBuSensorSettings(sensor.Settings));

                ProbeStatus.Add(probe);
            }
            else
            {
                probe.UpdateStatus(sensor);
            }

            NotifyPropertyChanged(propertyProbeStatus);

            // Without a cached icon, GetAndAddIcon reads it from the unit; AddIcon then sets it on
            // this probe through SetSensorIcons. Otherwise the icon bytes stored in the session
            // are decoded into the probe.
            if (!sessionController.Session.HasDetectorIcon(sensorKey))
            {
                GetAndAddIcon(sensorKey);
                return;
            }

            probe.ProbeIcon =
                Image.FromStream(
                    new MemoryStream(sessionController.Session.DetectorIcons[sensorKey].Icon));
        }

        private void SurveySensorOnSurveyScaleChanged(SurveyScale surveyScale)
        {
            if (dispatcher == null)
                return;
            // Copies peak, level and saturation into the UI-side DoseBarInfo before queuing it on
            // the dispatcher.
            var doseBarInfo = new DoseBarInfo(surveyScale.Peak, surveyScale.Level, surveyScale.Saturated);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, DoseBarChanged, new DoseBarChangedArgs(doseBarInfo));
        }

        private void SurveySensorOnSurveyModeChanged(SurveySensor.SurveyModeChangedArgs surveyModeChangedArgs)
        {
            SurveyModeChangedArgs args = surveyModeChangedArgs.MapSurveyModeChangedArgs();
            // Stored before the dispatcher check, so IsSurveyMeasureOngoing stays current even
            // when no event can be queued.
            latestSurveyMode = args.SurveyMode;
            if (dispatcher == null)
                return;
            dispatcher.BeginInvoke(DispatcherPriority.Normal, SurveyModeChanged, args);
        }

        private void GetAndAddIcon(string sensorKey)
        {
            // With no open connection, nothing is read and the probe keeps its current icon.
            if (buConnectionHandler.Connection == null)
                return;

            try
            {
                // The virtual file name is IconPngVirtualFileName formatted with the sensor key.
                // Any read or decode failure is swallowed below, so the caller carries on without
                // an icon.
                byte[] bytes = buConnectionHandler.Connection.ReadFile(string.Format(Constants.IconPngVirtualFileName, sensorKey));
                AddIcon(bytes, sensorKey);
            }
            catch
            {
                // Created this catch clause because of the scenario where the sensor has been replaced since we added the measurement to history.
                // Guess we should not give up if an icon is not present.
            }
        }

        private ProbeStatus GetProbe(string sensorKey)
        {
            // Linear search returning the first probe whose Key equals sensorKey, or null when
            // none matches.
            ProbeStatus probe = null;
            foreach (ProbeStatus x in ProbeStatus)
            {
                if (x.Key.Equals(sensorKey))
                {
                    probe = x;
                    break;
                }
            }

            return probe;
        }

        /// <summary>
        /// A virtual probe got a potential update!
        /// </summary>
        private void SensorPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Senders that are not a Sensor are ignored, and so is any property name other than
            // Settings or Status.
            if (!(sender is Sensor))
                return;

            var sensor = (Sensor)sender;

            switch (e.PropertyName)
            {
                case "Settings":
                    // Settings are received *after* the probe has been added (on UI thread), so we try to update after.
                    foreach (ProbeStatus x in ProbeStatus)
                    {
                        if (x.Key.Equals(sensor.Key))
                        {
                            x.UpdateSettings(ParseBuSensorSettings(sensor));
                        }
                    }
                    break;
                case "Status":
                    // Update the Probe status
                    ProbeStatus probe = GetProbe(sensor.Key);

                    if (probe == null) return;
                    probe.UpdateStatus(sensor);
                    NotifyPropertyChanged(propertyProbeStatus);
                    break;
            }
        }

        /// <summary>
        /// Get zipped file from the base unit containing the XML files needed to appopriately use the measurements at a later stage.
        /// </summary>
        /// <returns></returns>
        private byte[] ReadZippedMetaFiles()
        {
            // ToArray runs after the inner using block ends, so anything the archive writes when
            // disposed is part of the returned bytes.
            using (var memStream = new MemoryStream())
            {
                using (var zipStream = new ZipArchive(memStream))
                {
                    // Each file from MetaFilesForOnline is added as an XML entry under its own
                    // name. A failed read propagates to InitBaseUnit, which disconnects.
                    foreach (string file in Constants.MetaFilesForOnline)
                    {
                        byte[] buffer = buConnectionHandler.Connection.ReadFile(file);
                        zipStream.AddFile(buffer, "application/xml", file);
                    }
                }

                return memStream.ToArray();
            }
        }

        public int? SensorInterfaceGeneration
        {
            // Returns null with no unit, while the status is Disconnected, or when reading or
            // parsing the APK info fails. An empty Apks list also makes the index throw, which is
            // caught. The file is read from the unit on every call; nothing is cached.
            get
            {
                if (buConnectionHandler.ConnectedBu == null)
                    return null;

                if (instrumentStatus.InstrumentState == InstrumentStates.Disconnected)
                    return null;

                var metaInfoTranslator = new MetaInfoTranslator();

                Apk metaInformation;
                try
                {
                    metaInformation =
                        metaInfoTranslator.ReadBytes(
                            buConnectionHandler.Connection.ReadFile(
                                Constants.ApkInfoBaseUnitVirtualFileName)).Apks[0];
                }
                catch (Exception)
                {
                    return null;
                }

                
                return metaInformation.InterfaceGeneration;
            }
        }

        /// <summary>
        /// This method logs errors that occurs locally in this class.
        /// </summary>
        /// <param name="e">The exception we want to log</param>
        /// <param name="message"> </param>
        private void NotifyLocalErrorOccurred(Exception e, string message)
        {
            // Only non-null exceptions with a message are logged. The user message is still raised
            // when the exception is null or empty.
            if (e != null && !string.IsNullOrEmpty(e.Message))
            {
                X2VLogger.Log(e.Message);
            }

            ShowErrorAndStackTrace(e);

            if (LocalErrorOccurred == null) return;
            LocalErrorOccurred(message);
        }

        private static void ShowErrorAndStackTrace(Exception e)
        {
        }

        public InstrumentStatus InstrumentStatus
        {
            get { return instrumentStatus; }
        }

        public string PreferredBaseUnitName
        {
            get
            {
                return buConnectionHandler.PreferredBaseUnitName;
            }
            set
            {
                buConnectionHandler.PreferredBaseUnitName = value;
            }
        }

        public void DisconnectBu()
        {
            // ConnectBu also calls this, so every new connect attempt starts with the preferred
            // name cleared and any current link closed.
            PreferredBaseUnitName = string.Empty;
            buConnectionHandler.Disconnect();
        }

        /// <summary>
        /// One entry per connected sensor key. Entries are added on the dispatcher thread, and the
        /// collection is cleared when the base unit disconnects.
        /// </summary>
        public ObservableCollection<ProbeStatus> ProbeStatus { get; private set; }

        /// <summary>
        /// Zip bytes from ReadZippedMetaFiles; only InitBaseUnit assigns it.
        /// </summary>
        public byte[] InstrumentInfo { get; private set; }

        public int PcInterfaceGeneration
        {
            // InitBaseUnit passes this to AreCompatiblePcInterfaceGenerations as this program's
            // generation.
            get { return 4; }
        }

        public BuFirmware InstrumentFirmware
        {
            get
            {
                // Returns null without a unit or firmware. Only VersionCode and Name are compared,
                // so a change limited to VersionName or PcInterfaceGeneration keeps returning the
                // cached copy.
                if (buConnectionHandler.ConnectedBu == null)
                {
                    return null;
                }

                var firmware = buConnectionHandler.ConnectedBu.Firmware;
                if (firmware == null)
                    return null;

                if (lastFirmware != null && lastFirmware.VersionCode == firmware.VersionCode && lastFirmware.Name == firmware.Name)
                    return lastFirmware;

                lastFirmware  = new BuFirmware(firmware.Name, firmware.VersionCode, firmware.VersionName,
                    firmware.PcInterfaceGeneration);
                return lastFirmware;
            }
        }

        public Identity InstrumentIdentity
        {
            get
            {
                // Returns null without a unit or identity. Otherwise it returns the cached copy
                // while UniqueId matches, and a new copy of all four fields when it differs.
                if (buConnectionHandler.ConnectedBu == null)
                {
                    return null;
                }

                var identity = buConnectionHandler.ConnectedBu.Identity;
                if (identity == null)
                    return null;

                if (lastIdentity != null && lastIdentity.UniqueId == identity.UniqueId)
                    return lastIdentity;

                lastIdentity = new Identity(identity.Name, identity.ArticleNumber, identity.SerialNumber, identity.UniqueId);
                return lastIdentity;
            }
        }

        /// <summary>
        /// Connect to a base unit that has previously been detected.
        /// For bluetooth devices, this implies a bonded device.
        /// This is the same as using out PressParingButton in the current ConnectionMode.
        /// </summary>
        /// <param name="name">If in serial mode, use SerialPortName</param>
        /// <param name="address">If not in serial port, provide a valid MAC address.</param>
        public void ConnectBu(string name, string address)
        {
            // Nothing happens when the helper reports this name as already connected. Otherwise
            // the current link is closed and a connect is started; the result arrives later
            // through the handler's BuConnected or ConnectionFailed events.
            if(ConnectionHelper.IsConnectedTo(name,this))
                return;

            // Disconnect before connecting, if the user has changed the connection client.
            DisconnectBu();
            
            buConnectionHandler.ConnectBu(name, address);
        }

        public ProbeSettings GetProbeSettings()
        {
            // Expects a connected base unit, because ConnectedBu is dereferenced without a null
            // check.
            return ParseBuSensorSettings(buConnectionHandler.ConnectedBu.SensorSettings);
        }

        private static ProbeSettings ParseBuSensorSettings(Sensor sensor)
        {
            // A null sensor gives null, as does a sensor whose Settings is null.
            if (sensor == null)
                return null;
            return ParseBuSensorSettings(sensor.Settings);
        }

        private static ProbeSettings ParseBuSensorSettings(SensorSettings settings)
        {
            if (settings == null)
                return null;
            var probeSettings = new ProbeSettings { ProbeKey = settings.SensorKey };
            // Each key is tested as a boolean, then enum, then range setting. A key matching none
            // of these is left out of the result.
            foreach (var key in settings.Keys)
            {
                if (settings.HasBooleanSetting(key))
                {
                    probeSettings.Items.Add(new BooleanSetting
                    {
                        Key = key,
                        Name = settings.BooleanSetting(key).Name,
                        Value = settings.BooleanSetting(key).Value
                    });
                }
                else if (settings.HasEnumSetting(key))
                {
                    var setting = settings.EnumSetting(key);
                    var x2Setting = new EnumSetting
                    {
                        Key = key,
                        Name = setting.Name,
                    };
                    foreach (var x2SetingEntry in setting.Entries)
                    {
                        x2Setting.Entries.Add(new EnumSettingEntry
                                                  {Key = x2SetingEntry.Key, Name = x2SetingEntry.Name});
                    }
                    // The enum value is stored as the key of the selected entry, which
                    // SetProbeSettings later matches against the entry keys.
                    x2Setting.Value = setting.Value.Key;
                    probeSettings.Items.Add(x2Setting);
                }
                else if (settings.HasRangeSetting(key))
                {
                    // The double fields are cast to decimal. That cast throws OverflowException
                    // for NaN, infinity or values outside the decimal range.
                    probeSettings.Items.Add(new RangeSetting
                    {
                        Key = key,
                        Name = settings.RangeSetting(key).Name,
                        Max = (decimal)settings.RangeSetting(key).Max,
                        Min = (decimal)settings.RangeSetting(key).Min,
                        Step = (decimal)settings.RangeSetting(key).Step,
                        Unit = settings.RangeSetting(key).Unit,
                        Value = (decimal)settings.RangeSetting(key).Value
                    });
                }
            }

            return probeSettings;
        }

        public void SetProbeSettings(ProbeSettings probeSettings)
        {
            // A null argument, a missing handler or no connected unit makes this a no-op.
            if (probeSettings == null)
                return;

            if (buConnectionHandler == null)
                return;

            if (buConnectionHandler.ConnectedBu == null)
                return;

            // Important! get a copy of the current SensorSetting,
            // change it and set it using the same method (no propertyChanged State)
            var newSettings = buConnectionHandler.ConnectedBu.SensorSettings;
            var booleans = newSettings.BooleanSettings;
            var enums = newSettings.EnumSettings;
            var ranges = newSettings.RangeSettings;


            // Each item is matched by Key within its own type's collection. First throws
            // InvalidOperationException when the key, or for enums the chosen entry key, is not on
            // the unit, and the unit is then left unchanged.
            foreach (var setting in probeSettings.Items)
            {
                if (setting is BooleanSetting)
                {
                    booleans.First(x => x.Key == setting.Key).Value = (setting as BooleanSetting).Value;
                    continue;
                }
                if (setting is EnumSetting)
                {
                    var x2Enum = enums.First(x => x.Key == setting.Key);
                    var entry = x2Enum.Entries.First(x => x.Key == (setting as EnumSetting).Value);
                    x2Enum.Value = entry;
                    continue;
                }
                if (setting is RangeSetting)
                {
                    // The decimal value is converted back to double for the SDK.
                    ranges.First(x => x.Key == setting.Key).Value = (double)(setting as RangeSetting).Value;
                    continue;
                }
            }
            buConnectionHandler.ConnectedBu.SensorSettings = newSettings;
        }

        /// <summary>
        /// Get a list of stored measurements on the base unit instrument in the currently active connection mode.
        /// </summary>
        /// <returns>A simple list of the stored measurements</returns>
        public ReadOnlyCollection<KeyValuePair<string, DateTime>> GetSessionList()
        {
            // Returns null with no handler, with no unit, or when reading the list throws.
            if (buConnectionHandler == null)
                return null;

            if (buConnectionHandler.ConnectedBu == null)
                return null;

            try
            {
                return buConnectionHandler.ConnectedBu.ReadSessionList();
            }
            catch(Exception)
            {
                return null;
            }
        }

        public SimpleSession GetSession(string sessionId)
        {
            if (buConnectionHandler == null)
                return null;

            if (buConnectionHandler.ConnectedBu == null)
                return null;

            // Unlike GetSessionList, exceptions from reading the session are not caught here.
            var x2Session = buConnectionHandler.ConnectedBu.ReadSession(sessionId);
            if (x2Session == null)
                return null;
            return SdkSession2SimpleSession(x2Session);
        }

        private static SimpleSession SdkSession2SimpleSession(MeasurementSession session)
        {
            var simpleSession = new SimpleSession
                                        {
                                            MeasurementIds = new List<MeasurementIdentifyer>()
                                        };
            simpleSession.Id = session.Id;
            simpleSession.StartDate = session.StartDate;
            simpleSession.StopDate = session.StopDate;
            simpleSession.SensorKey = session.SensorKey;
            simpleSession.SensorName = session.SensorName;

            // One identifier per measurement key, each paired with the session's Id so
            // RetrieveMeasurements can read it back.
            foreach (var measurementKey in session.Measurements)
            {
                simpleSession.MeasurementIds.Add(new MeasurementIdentifyer(session.Id, measurementKey));
            }
            return simpleSession;
        }

        /// <summary>
        /// Number of measurements that failed to read during the latest RetrieveMeasurements. It is
        /// static, so all instances share it, and it is reset at the start of each call.
        /// </summary>
        private static int corrupted;
        public void RetrieveMeasurements(
            List<MeasurementIdentifyer> selectedMeasurements)
        {
            // The work is queued with DoWork and this method returns at once. Results reach the
            // session from the worker, and failures surface as exceptions thrown from the worker.
            corrupted = 0;
            DoWork(new Action(() =>
                                  {
                                      try
                                      {
                                          // Make a temp list of the measurements identifyers
                                          var listOfMeasurementsId = new List<KeyValuePair<string, string>>();
                                          foreach (var x in selectedMeasurements)
                                          {
                                              listOfMeasurementsId.Add(new KeyValuePair<string, string>(x.SessionId,
                                                                                                        x.MeasurementId));
                                          }

                                          // Start index 1, since this is also the current number of measurements
                                          var listOfMeasurements = new List<Measurement>();
                                          var indexMeasurements = 1;
                                          foreach (var measurmentIds in listOfMeasurementsId)
                                          {
                                              try
                                              {
                                                  // indexMeasurements starts at 1, so progress is
                                                  // reported before each read as a share of the total.
                                                  // For example, with 3 selected it reports 33, 67 and
                                                  // then 100. An empty selection skips the loop and
                                                  // avoids the division.
                                                  var progress = (((double)indexMeasurements++)/selectedMeasurements.Count)*100.0d;
                                                  BackgroundWorker.ReportProgress((int) Math.Round(progress));

                                                  var measurement =
                                                      buConnectionHandler.ConnectedBu.ReadMeasurement(
                                                          measurmentIds.Key,
                                                          measurmentIds.Value);

                                                  // Every exception from one read is caught below, so
                                                  // a single bad measurement does not stop the others.
                                                  listOfMeasurements.Add(measurement);
                                              }
                                              catch (Exception)
                                              {
                                                  // Corrupted measurements, but continue.
                                                  corrupted++;
                                              }
                                          }
                                          // Successful reads are added before any failure is
                                          // reported, so they stay in the session even when the
                                          // corrupted-count exception follows.
                                          AddMeasurements(listOfMeasurements);

                                          BackgroundWorker.ReportProgress(100);
                                      }
                                      catch (IOException ioEx)
                                      {
                                          // An IOException from outside the per-measurement try is
                                          // rethrown with the transfer-disconnected message and
                                          // the original as inner exception.
                                          throw new IOException(Strings.Error_BU_DisconnectedDuringTransfer, ioEx);
                                      }
                                      ThrowIfMeasurementsWereCorrupted();
                                  }));
        }

        private static void ThrowIfMeasurementsWereCorrupted()
        {
            // For example, with 2 failed reads the message is formatted with 2; with none, nothing
            // is thrown.
            if (corrupted <= 0) return;
            throw new IOException(string.Format(Strings.Error_BU_CorruptedMeasurementsDuringTransfer, corrupted));
        }

        private void AddMeasurements(List<Measurement> measurements)
        {
            // Icons and layouts are ensured for each measurement first; then all are parsed and
            // passed to the session in one call.
            foreach (var measurement in measurements)
            {
                UpdateIconAndPanelForMeasurement(measurement);
            }

            sessionController.AddBaseUnitMeasurements((from x in measurements select x.ParseMeasurementFromBaseUnit()).ToList<IMeasurement>());
        }

        public void UpdateFirmwareVersion(FileStream fileStream)
        {
            DoWork(() =>
                       {
                           try
                           {
                               // The whole stream is read into memory. The loop handles partial
                               // reads and stops early when Read returns 0, leaving the rest of
                               // the buffer zeroed.
                               var buffer = new byte[fileStream.Length];
                               var bytesToRead = (int)fileStream.Length;
                               var totalBytesRead = 0;
                               while (bytesToRead > 0)
                               {
                                   var bytesRead = fileStream.Read(buffer, totalBytesRead, bytesToRead);
                                   if (bytesRead == 0) break;

                                   totalBytesRead += bytesRead;
                                   bytesToRead -= bytesRead;
                               }

                               // Fix for bug on Samsung S5/6, might be better to fix in SDK..
                               Thread.Sleep(2000);

                               // The upload reports progress through UpdateProgressCallback.
                               buConnectionHandler.ConnectedBu.Connection.WriteFile(Constants.BuUpdateFileName, buffer,
                                                                                    UpdateProgressCallback);
                           }
                           catch (Exception e)
                           {
                               fileStream.Dispose();
                               throw new IOException(Strings.X2Controller_UpdateFirmwareVersion_Failed_updating_base_unit, e);
                           }
                           finally
                           {
                               // The method owns the caller's stream and disposes it whether the
                               // upload succeeds or fails.
                               fileStream.Dispose();
                           }
                       });
        }

        private void UpdateProgressCallback(string fileName, int currentProgress, int maxProgress)
        {
            // For example, 512 of 2048 bytes gives 0.25, which becomes 25.
            var progress = (int)(100 * ((float)currentProgress / maxProgress));
            // The connection reports through the dispatcher, so its last report can come after the
            // worker has completed, when ReportProgress throws; that report is dropped.
            try
            {
                BackgroundWorker.ReportProgress(progress);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public UpdateCheck UpdatePossible()
        {
            // No connection check is made, so a read or deserialization failure reaches the caller
            // unchanged.
            var bytes = buConnectionHandler.Connection.ReadFile(Constants.BuUpdateCheckVirtualFileName);

            return UpdateCheck.Deserialize(Encoding.UTF8.GetString(bytes));
        }

        /// <summary>
        /// Returns the logcat file
        /// </summary>
        public string ReadLogCat()
        {
            // Returns an empty string when no unit is connected. Read failures are wrapped in an
            // IOException that keeps the cause as inner exception.
            if (buConnectionHandler.ConnectedBu == null)
            {
                return string.Empty;
            }

            try
            {
                var bytes = buConnectionHandler.Connection.ReadFile(Constants.LogcatVirtualFileName);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception e)
            {
                throw new IOException("Failed reading logcat.", e);
            }
        }

        public MemoryStream ReadCrashLogs()
        {
            // No connection check is made, and the caller owns the returned stream.
            try
            {
                var bytes = buConnectionHandler.Connection.ReadFile(Constants.CrashLogsVirtualFileName);
                return new MemoryStream(bytes);
            }
            catch (Exception e)
            {
                throw new IOException("Failed reading crash logs.", e);
            }
        }

        public void StoreMeasurement()
        {
            // Without a connected unit the request is dropped silently.
            if (buConnectionHandler.ConnectedBu == null)
                return;

            buConnectionHandler.ConnectedBu.StoreMeasurement();
        }

        public void SearchBaseUnits()
        {
            buConnectionHandler.SearchBaseUnits();
        }

        public string ConnectionAddress
        {
            get
            {
                return buConnectionHandler.ConnectionAddress;
            }
        }

        public bool IsConnectedToSurvey
        {
            get

            {
                // Only the first probe is checked: the result is true when it exists and its key
                // is the survey key.
                if (ProbeStatus.Count < 1)
                    return false;

                return (ProbeStatus[0].Key == DeviceConstants.KeySurvey);
            }
        }

        #region SurveyStuff
        /// <summary>
        /// The survey commands go straight to the connected unit and expect one to be present.
        /// </summary>
        public void StartSurvey()
        {
            buConnectionHandler.ConnectedBu.StartRecordSurvey();
        }

        public void StopSurvey()
        {
            buConnectionHandler.ConnectedBu.StopRecordSurvey();
        }

        public void ZeroAdjust()
        {
            buConnectionHandler.ConnectedBu.ZeroAdjustSurvey();
        }

        public void ZeroReset()
        {
            buConnectionHandler.ConnectedBu.ZeroResetSurvey();
        }

        public bool IsSurveyMeasureOngoing
        {
            // Uses the mode cached from the last SurveyModeChanged event, not a fresh read from
            // the sensor.
            get { return latestSurveyMode.State == SurveyState.Measuring; }
        }

        public SurveyMode CurrentSurveyMode
        {
            get
            {
                // The first sensor with the survey key is used. If that sensor is not a
                // SurveySensor, the cast gives null and so does the property.
                var surveySensor =
                    buConnectionHandler.ConnectedBu.Sensors.FirstOrDefault(x => x.Key == DeviceConstants.KeySurvey) as SurveySensor;
                if(surveySensor == null)
                {
                    return null;
                }
                var surveyMode = surveySensor.SurveyMode;
                if(surveyMode == null)
                {
                    return null;
                }

                return surveyMode.MapSurveyMode();
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The unit is disconnected directly only while the status is Connected. Only the
            // connect and disconnect handlers are unhooked afterwards.
            if (instrumentStatus.InstrumentState == InstrumentStates.Connected)
                buConnectionHandler.ConnectedBu.Disconnect();

            buConnectionHandler.BuConnected -= buConnectionHandler_BuConnected;
            buConnectionHandler.BuDisconnected -= buConnectionHandler_BuDisconnected;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised synchronously on the calling thread, which may be a worker or the dispatcher
        /// thread.
        /// </summary>
        private void NotifyPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion
        #region IconRelated

        private void AddIcon(byte[] bytes, string deviceKey)
        {
            // Runs under the static mutex. The base unit key sets the instrument icon and returns;
            // any other key sets matching probe icons and stores the bytes in the session only
            // when it has none for that key.
            lock (mutex)
            {
                if (IsBaseunit(deviceKey))
                {
                    instrumentStatus.InstrumentIcon = GetIcon(bytes);
                    return;
                }

                SetSensorIcons(bytes, deviceKey);
                if (!sessionController.Session.HasDetectorIcon(deviceKey))
                    sessionController.AddIcon(bytes, deviceKey);
            }
        }

        private bool IsBaseunit(string deviceKey)
        {
            // A null key is never the base unit. Otherwise the key is compared with
            // InstrumentStatus.Key, which the constructor sets to the base unit key.
            if (deviceKey == null)
                return false;
            return deviceKey.Equals(this.InstrumentStatus.Key);
        }

        private static Image GetIcon(byte[] bytes)
        {
            // A blank 24x24 bitmap is returned when the bytes are null, empty or fail to decode.
            // It is disposed only when decoding succeeds.
            Image icon = new Bitmap(24, 24);
            if (bytes == null || bytes.Length == 0) return icon;

            try
            {
                // Image.FromStream needs its stream to stay open for the image's lifetime, and the
                // MemoryStream is not disposed here.
                var decoded = Image.FromStream(new MemoryStream(bytes));
                icon.Dispose();
                icon = decoded;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return icon;
        }

        private void SetSensorIcons(byte[] bytes, string sensorKey)
        {
            // Every probe with the key is updated. Null bytes take the icon held by
            // sessionController for that key instead of decoding.
            foreach (var sensor in ProbeStatus)
            {
                if (sensor.Key.Equals(sensorKey))
                {
                    sensor.ProbeIcon = bytes != null ? GetIcon(bytes) : sessionController[sensorKey];
                }
            }
        }

        #endregion
        #region MeasurementRelated

        private void RemoveLastIncompleteMeasurement()
        {
            // Returns early when the last measurement is complete.
            if (sessionController.IsLastMeasurementComplete)
            {
                // No incomplete measurement to remove
                return;
            }

            var size = sessionController.Session.Measurements.Count;
            if (size == 0)
                return;

            // Removes the trailing entry; for example, with 3 measurements it removes index 2. An
            // empty list returns early above.
            var last = size - 1;
            sessionController.Session.Measurements.RemoveAt(last);
        }

        #endregion
    }
}
