using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using X2Sdk.Constants;
using X2Sdk.Exceptions;
using X2Sdk.Models;
using X2Sdk.Connections;
using X2Sdk.Interfaces;
using X2Sdk.Translators;

using System.Threading;

namespace X2Sdk.Devices
{
    /// <summary>
    /// A class handling all the important stuff around the BaseUnit.
    /// </summary>
    public class BaseUnit : IDisposable
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards the sensors collection. State events change it under this lock, and Sensors copies
        /// it under the lock.
        /// </summary>
        private readonly object lockObject = new object();

        /// <summary>
        /// Maps the names of virtual files pushed by the base unit to their handlers. Lookup is an
        /// exact, case-sensitive match on the name the connection reports.
        /// </summary>
        private readonly Dictionary<string, Action<byte[]>> asyncFileMap = new Dictionary<string, Action<byte[]>>();

        private readonly Collection<Sensor> sensors = new Collection<Sensor>();
        private readonly ReadOnlyCollection<Sensor> sensorsReadOnly;
        private readonly MeasurementTranslator measurementTranslator = new MeasurementTranslator();
        private readonly SensorSettingsTranslator settingsTranslator = new SensorSettingsTranslator();
        private readonly SensorStateTranslator stateTranslator = new SensorStateTranslator();
        private readonly MetaInfoTranslator metaInfoTranslator = new MetaInfoTranslator();
        private readonly SessionListTranslator sessionListTranslator = new SessionListTranslator();
        private readonly MeasurementSessionTranslator sessionTranslator = new MeasurementSessionTranslator();
        private readonly SurveyModeTranslator surveyModeTranslator = new SurveyModeTranslator();
        private readonly SurveyScaleTranslator surveyScaleTranslator = new SurveyScaleTranslator();

        /// <summary>
        /// Gets the connection to the base unit.
        /// </summary>
        public ISdkConnection Connection { get; private set; }

        /// <summary>
        /// Gets the identity of the base unit.
        /// </summary>
        public Identity Identity { get; private set; }

        /// <summary>
        /// Gets the firmware of the base unit.
        /// </summary>
        public Firmware Firmware { get; private set; }

        private KeepAlive keepAlive;

        /// <summary>Set while file delivery is detached after the connection closed.</summary>
        private bool fileDeliveryDetached;

        /// <summary>
        /// Gets a readonly snapshot list of the available sensors at the point of time invoking the method.
        /// Note: To refresh the collection the method has to be invoked again.
        /// </summary>
        public ReadOnlyCollection<Sensor> Sensors
        {
            get
            {
                lock (lockObject)
                {
                    return new ReadOnlyCollection<Sensor>(sensorsReadOnly.ToList());
                }
            }
        }

        /// <summary>
        /// Gets or sets the current sensor settings.
        /// </summary>
        public SensorSettings SensorSettings
        {
            // Each get is a fresh read from the base unit; no cached value is returned.
            // Sensor.Settings changes only when a probesettings file is pushed back and handled by
            // OnSensorSettingsReceived.
            get { return settingsTranslator.ReadBytes(Connection.ReadFile(VirtualFilesConstants.ProbeSettingsVirtualFileName)); }
            set
            {
                Connection.WriteFile(VirtualFilesConstants.ProbeSettingsVirtualFileName, settingsTranslator.WriteBytes(value));
            }
        }
        /// <summary>Called when any sensor has a measurement.</summary>
        public event Action<Measurement> MeasurementReceived;

        /// <summary>Called when any sensor has been connected/enabled.</summary>
        public event Action<Sensor> SensorConnected;

        /// <summary>Called when any sensor has been disconnected/disabled.</summary>
        public event Action<Sensor> SensorDisconnected;

        /// <summary>Called when an unhandled exception happened on a background thread, for example when the BU sends a message that parses bad.</summary>
        public event Action<Exception> BackgroundException;

        /// <summary>Called when base unit is ready.</summary>
        public event Action Initialized;

        /// <summary>
        /// Gets all units as text in a Dictonary<string, string>.
        /// Example: UnitsKeyValue["Dose"] = "1,36 mGv".
        /// </summary>
        public Dictionary<string, string> UnitsKeyValue { get; private set; }
        
        /// <summary>
        /// Creates a new instance of BaseUnit.
        /// </summary>
        /// <param name="connection">Connection for communicating with the base unit.</param>
        public BaseUnit(ISdkConnection connection)
        {
            if (connection == null) throw new ArgumentNullException("connection");

            UnitsKeyValue = new Dictionary<string, string>();
            Connection = connection;
            sensorsReadOnly = new ReadOnlyCollection<Sensor>(sensors);

            // The handler map must be filled before subscribing to FileReceived, or early files
            // would be dropped as unregistered.
            InitFileMap();

            // Subscribing before Initialize lets probestate and measurement files that arrive
            // during start-up reach their handlers.
            Connection.FileReceived += ConnectionFileReceived;
            Connection.Opened += ConnectionOpened;
            Connection.Closed += ConnectionClosed;

            // An already open connection is initialized synchronously on the caller's thread, with
            // up to six metadata attempts. Otherwise Initialize runs on a background thread when
            // Opened fires. Initialize catches its own failures, so the constructor never throws
            // from it.
            if (Connection.IsOpen)
            {
                Initialize(); // e.g. if using HID
            }
        }

        /// <summary>
        /// Perform a Disconnect from the BaseUnit
        /// </summary>
        public void Disconnect()
        {
            UnitsKeyValueClear();

            // The keep-alive is stopped before the close, so it does not keep running against a
            // closed connection.
            if (keepAlive != null && keepAlive.IsRunning)
            {
                keepAlive.Stop();
            }
            if (Connection != null)
            {
                // Handlers are detached before Close, so events raised during or after the close
                // no longer reach this instance.
                Connection.FileReceived -= ConnectionFileReceived;
                Connection.Opened -= ConnectionOpened;
                Connection.Closed -= ConnectionClosed;

                Connection.Close();
            }
        }
          
        /// <summary>
        /// Start recording a survey.
        /// Fail if there is no mas sensor that is in state Ready.
        /// Fail if the surveymode.xml change fails. This should only fail if not connected.
        /// Communication is over TCP.
        /// </summary>
        /// <returns></returns>
        public bool StartRecordSurvey()
        {
            // the thinking is that what we have is what we send to the BU (even though we might change it later) to avoid race issues
            // and that unknown is the same as null, both cases is not ok

            // dont try if we are not connected, or we dont know the status or the state
            if (Connection == null || !Connection.IsOpen) return false;
            if (sensors.Count < 1) return false;

            // Only the sensor with key Survey is used. It is always a SurveySensor, because
            // OnSensorStateReceived creates that type for this key. A failed surveymode write
            // inside StartRecording surfaces as IOException, not false.
            SurveySensor surveySensor = sensors.FirstOrDefault(x => x.Key == DeviceConstants.KeySurvey) as SurveySensor;
            if (surveySensor == null) return false;

            return surveySensor.StartRecording();
        }

        /// <summary>
        /// Stop recording a survey.
        /// Fail if the surveymode.xml change fails. This should only fail if not connected.
        /// Fail if there is no mas sensor that is in state Ready.
        /// Fail if the survey measuring is not about range 1 (because we need to keep it for the underlying mas sensors).
        /// Communication is over TCP.
        /// </summary>
        /// <returns></returns>
        public bool StopRecordSurvey()
        {
            // the thinking is that what we have is what we send to the BU (even though we might change it later) to avoid race issues
            // and that unknown is the same as null, both cases is not ok

            // dont try if we are not connected, or we dont know the status or the state
            if (Connection == null || !Connection.IsOpen) return false;
            // Same preconditions as StartRecordSurvey; false means a precondition failed, and a
            // write failure throws IOException.
            if (sensors.Count < 1) return false;

            SurveySensor surveySensor = sensors.FirstOrDefault(x => x.Key == DeviceConstants.KeySurvey) as SurveySensor;
            if (surveySensor == null) return false;

            return surveySensor.StopRecording();
        }

        /// <summary>
        /// Zero adjust the survey.
        ///     Write Zero Adjust message
        ///     Ok
        ///     Least significant bit it interpreted as a command to the survey since it is the last mas sensor in its watch chain, and should react on it.
        ///     Fail
        ///     Fail if the surveymode.xml change fails. This should only fail if not connected.
        ///     Fail if there is no mas sensor that is in state Ready.
        ///     Fail if the Survey meter would race with measuring (zero adjust and reset can only be done while in Idle). 
        ///     Communication is over TCP.
        /// </summary>
        /// <returns></returns>
        public bool ZeroAdjustSurvey()
        {
            // the thinking is that what we have is what we send to the BU (even though we might change it later) to avoid race issues
            // and that unknown is the same as null, both cases is not ok

            // dont try if we are not connected, or we dont know the status or the state
            if (Connection == null || !Connection.IsOpen) return false;
            // Same preconditions as StartRecordSurvey; the Idle check is made inside the sensor.
            if (sensors.Count < 1) return false;

            SurveySensor surveySensor = sensors.FirstOrDefault(x => x.Key == DeviceConstants.KeySurvey) as SurveySensor;
            if (surveySensor == null) return false;

            return surveySensor.ZeroAdjustSurvey();
        }

        /// <summary>
        /// Zero reset the survey.
        ///     Write Zero Reset message
        ///     Ok
        ///     Least significant bit it interpreted as a command to the survey since it is the last mas sensor in its watch chain, and should react on it.
        ///     Fail
        ///     Fail if the surveymode.xml change fails. This should only fail if not connected.
        ///     Fail if there is no mas sensor that is in state Ready.
        ///     Fail if the Survey meter would race with measuring (zero adjust and reset can only be done while in Idle). 
        ///     Communication is over TCP.
        /// </summary>
        /// <returns></returns>
        public bool ZeroResetSurvey()
        {
            // the thinking is that what we have is what we send to the BU (even though we might change it later) to avoid race issues
            // and that unknown is the same as null, both cases is not ok

            // dont try if we are not connected, or we dont know the status or the state
            if (Connection == null || !Connection.IsOpen) return false;
            // Same preconditions as ZeroAdjustSurvey.
            if (sensors.Count < 1) return false;

            SurveySensor surveySensor = sensors.FirstOrDefault(x => x.Key == DeviceConstants.KeySurvey) as SurveySensor;
            if (surveySensor == null) return false;

            return surveySensor.ZeroResetSurvey();
        }

        /// <summary>
        /// This method start a measurement for a X2 meter. 
        /// If there is any X2 sensor (any X2 sensor is of type 'Continuous') that is ready, 
        ///       write a file to the virtual file /measurement/store of size zero.
        ///       The return message should have length zero.
        ///       Ok (taking the actual measurement)
        ///       The measurements will just be updated.
        ///       Any changes in the units for the meters that not are the X2 meter will affect their measurements.
        ///       Fail (if there is no X2 meter)
        ///       Fail if the measurement does not start within the time given.
        /// Time: 1.5s
        /// Return: true if the calibration is started as expected, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool StoreMeasurement()
        {
            if (Connection == null || !Connection.IsOpen) return false;
            if (sensors.Count < 1) return false;

            // fail if there is no X2 meter.
            if (!sensors.Any(x => x.Type == SensorType.Continuous && x.Status == SensorStatus.Ready)) return false;
            
            // A zero-length write to the store file starts the store; the 1500 ms limit matches
            // the documented 1.5 s. Any failure, including a timeout, becomes IOException, so
            // false only ever means a precondition was not met.
            try
            {
                // If there is any X2 sensor that is ready, write a file to the virtual file /measurement/store of size zero.
                // The return message should have length zero.
                Connection.WriteFile(VirtualFilesConstants.StoreMeasurementFileName, new byte[0], null, 1500);
            }
            catch (Exception e)
            {
                // Fail if the measurement does not start within the time given.
                throw new IOException("StoreMeasurement failed", e);
            }

            return true;
        }

        /// <summary>
        /// Reads the list of sessions.
        /// </summary>
        /// <returns>The current session list</returns>
        public SessionList ReadSessionList()
        {
            return sessionListTranslator.ReadBytes(Connection.ReadFile(VirtualFilesConstants.MeasurementSessionListVirtualFileName));
        }

        /// <summary>
        /// Reads the measurement session.
        /// </summary>
        /// <param name="sessionId">Session id as read from ReadSessionList method.</param>
        /// <returns>The current measurement session</returns>
        public MeasurementSession ReadSession(string sessionId)
        {
            // The session id is inserted unchanged, e.g. "12" gives /sessions/12/list.xml.
            var fileName = string.Format(VirtualFilesConstants.MeasurementSessionVirtualFileName, sessionId);
            return sessionTranslator.ReadBytes(Connection.ReadFile(fileName));
        }

        /// <summary>
        /// Read measurement.
        /// </summary>
        /// <param name="sessionId">Session id.</param>
        /// <param name="measurementId">Measurement id.</param>
        /// <returns>The current measurement</returns>
        public Measurement ReadMeasurement(string sessionId, string measurementId)
        {
            // Example: session "12" and measurement "3" give /sessions/12/3.xml.
            var fileName = string.Format(CultureInfo.InvariantCulture, VirtualFilesConstants.SessionMeasurementVirtualFileName, sessionId, measurementId);
            return measurementTranslator.ReadBytes(Connection.ReadFile(fileName));
        }
        
        /// <summary>
        /// Read the panel layout for a given sensor.
        /// </summary>
        /// <param name="sensorKey">
        /// The sensor key such as <see cref="DeviceConstants.KeyMas"/> or <see cref="DeviceConstants.KeyLight"/>.
        /// </param>
        /// <returns>The current panel layout.</returns>
        public PanelLayout GetPanelLayout(string sensorKey)
        {
            // Reads fresh from the base unit on every call; Sensor.PanelLayout holds the copy read
            // when the sensor was created.
            var panelLayoutTranslater = new PanelLayoutTranslator();
            string fileName = String.Format(VirtualFilesConstants.PanelLayoutAllVirtualFileName, sensorKey);
            var panelLayoutBytes = Connection.ReadFile(fileName);
            return panelLayoutTranslater.ReadBytes(panelLayoutBytes);
        }

        private void ReadMetaInfo()
        {
            // Only the first identity and the first firmware entry are used.
            Identity = metaInfoTranslator.ReadBytes(Connection.ReadFile(VirtualFilesConstants.IdentityFileName)).Identities[0];
            Firmware = metaInfoTranslator.ReadBytes(Connection.ReadFile(VirtualFilesConstants.FirmwareFileName)).Firmwares[0];
        }

        private void InitFileMap()
        {
            // Keys must be unique; Dictionary.Add throws on a duplicate name.
            asyncFileMap.Add(VirtualFilesConstants.ProbeStateVirtualFileName, OnSensorStateReceived);
            asyncFileMap.Add(VirtualFilesConstants.ProbeSettingsVirtualFileName, OnSensorSettingsReceived);
            asyncFileMap.Add(VirtualFilesConstants.MeasurementEventVirtualFileName, OnMeasurementReceived);

            asyncFileMap.Add(VirtualFilesConstants.SurveyModeFileName, OnSurveyModeReceived);
            asyncFileMap.Add(VirtualFilesConstants.SurveyScaleFileName, OnSurveyScaleReceived);
        }

        private void OnSurveyModeReceived(byte[] xmlData)
        {
            // Survey files are dropped until a Survey sensor has been reported connected.
            Sensor sensor = sensors.FirstOrDefault(s => s.Key == DeviceConstants.KeySurvey);
            if (sensor == null)
            {
                return;
            }

            // Parse and handler failures are logged here and passed on to BackgroundException.
            try
            {
                var surveyMode = surveyModeTranslator.ReadBytes(xmlData);

                ((SurveySensor)sensor).SetSurveyModeFromBaseUnit(surveyMode);
            }
            catch (Exception e)
            {
                log.Info("Error parsing surveymode: " + e.Message);
                throw;
            }
        }

        private void OnSurveyScaleReceived(byte[] xmlData)
        {
            Sensor sensor = sensors.FirstOrDefault(s => s.Key == DeviceConstants.KeySurvey);
            if (sensor == null)
            {
                return;
            }

            // As for surveymode, failures are logged and passed on.
            try
            {
                var surveyScale = surveyScaleTranslator.ReadBytes(xmlData);

                ((SurveySensor)sensor).SurveyScale = surveyScale;
            }
            catch (Exception e)
            {
                log.Info("Error parsing surveyscale: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Merged keys are dropped first. The sensor list is then updated under the lock, and the
        /// connect and disconnect events are raised while the lock is still held, so a handler on
        /// another thread that reads Sensors waits until this returns.
        /// </summary>
        private void OnSensorStateReceived(byte[] xmlData)
        {
            // Base unit sends state event messages for sensors that internally are
            // seen as a merge of two master sensors. Bug.
            var state = stateTranslator.ReadBytes(xmlData);
            // Example: "RfMas" and "MamMas" are dropped, while "Mas", "Rf" and "Survey" pass.
            if (IsMergedSensor(state.Key))
            {
                return;
            }
            log.Debug("{0} is now {1}.", state.Name, state.Status);

            lock (lockObject)
            {
                Sensor sensor = sensors.FirstOrDefault(s => s.Key == state.Key);
                // A disconnect removes the sensor and clears UnitsKeyValue, which may hold item
                // names from that sensor's last measurement.
                if (state.Status == SensorStatus.Disconnected
                    && sensor != null)
                {
                    log.Info("Disconnected {0}.", sensor);
                    sensors.Remove(sensor);

                    UnitsKeyValueClear();

                    if (SensorDisconnected != null)
                    {
                        SensorDisconnected(sensor);
                    }
                }
                else if (sensor != null)
                {
                    // One of our existing sensors connection state has changed.
                    sensor.UpdateSensorState(state);
                }
                else
                {
                    // A disconnect for an unknown key is ignored.
                    if (state.Status != SensorStatus.Disconnected)
                    {
                        log.Info("Connected {0}.", state.Name);

                        // The Survey key must yield a SurveySensor, because the survey commands
                        // and survey file handlers cast to that type.
                        if (state.Key == DeviceConstants.KeySurvey)
                        {
                            // Constructing a sensor reads its icon and panel layout from the base
                            // unit while the lock is held. If a read throws, the sensor is not
                            // added and the exception reaches BackgroundException.
                            sensor = new SurveySensor(Connection, state.Key, state.Name, state.Type, state.Status);
                        }
                        else
                        {
                            sensor = new Sensor(Connection, state.Key, state.Name, state.Type, state.Status);
                        }

                        sensors.Add(sensor);

                        if (SensorConnected != null)
                        {
                            SensorConnected(sensor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for a non-null key that ends with "Mas" and is not exactly "Mas".
        /// </summary>
        private static bool IsMergedSensor(string key)
        {
            return key != null && !(key == DeviceConstants.KeyMas ||
                !key.EndsWith(DeviceConstants.KeyMas));
        }

        private void OnSensorSettingsReceived(byte[] xmlData)
        {
            log.Debug("OnSensorSettingsReceived");
            var settings = settingsTranslator.ReadBytes(xmlData);
            // Settings for a key with no known sensor are dropped.
            Sensor sensor = sensors.FirstOrDefault(s => s.Key == settings.SensorKey);
            if (sensor == null)
            {
                return;
            }

            sensor.UpdateSensorSettings(settings);
            log.Debug("Settings changed for {0}.", sensor.Name);
        }

        private void OnMeasurementReceived(byte[] xmlData)
        {
            var measurement = measurementTranslator.ReadBytes(xmlData);

            // The table is rebuilt from every measurement, so it holds only the items of the
            // latest one, from whichever sensor sent it. A duplicate item key makes Add throw;
            // MeasurementReceived is then not raised, and the exception goes to
            // BackgroundException.
            UnitsKeyValueClear();
            // Each entry maps the item Key, such as MeasurementConstants.KeyDose, to the item
            // Name.
            foreach (var keyAndName in measurement.Items.Select(it => new KeyValuePair<string, string>(it.Key, it.Name)))
            {
                UnitsKeyValue.Add(keyAndName.Key, keyAndName.Value);
            }

            log.Debug("Received measurement of id {0} from {1}.", measurement.Id, measurement.SensorName);
            if (MeasurementReceived != null)
            {
                MeasurementReceived(measurement);
            }
        }

        private void UnitsKeyValueClear()
        {
            UnitsKeyValue.Clear();
        }

        private void Initialize()
        {            
            try
            {
                // Bounds 0 to 5 inclusive give up to six attempts. Only TimeoutException is
                // retried, and the sixth timeout is rethrown.
                for (int i = 0; i <= 5; i++)
                {
                    try
                    {
                        ReadMetaInfo();
                        break;
                    }
                    catch (TimeoutException)
                    {
                        if (i == 5)
                        {
                            throw;
                        }
                        continue;
                    }
                }
                
                // The keep-alive starts only after the metadata has been read.
                keepAlive = new KeepAlive(Connection);
                keepAlive.Start(TimeSpan.FromMinutes(2));

                // Initialized is raised only on success, on whichever thread runs Initialize.
                if (Initialized != null)
                {
                    Initialized();  
                }
            }
            catch (Exception)
            {
                // Any failure, including the sixth timeout, ends in Disconnect, which detaches all
                // handlers and closes the connection. Nothing is thrown to the caller.
                Disconnect();
            }
        }

        private void ConnectionOpened(ISdkConnection connection)
        {
            // Events from any other connection instance are ignored.
            if (connection != Connection)
            {
                return;
            }

            // File delivery, detached when the connection closed, is attached again. It is never
            // detached here, so no file that the new link delivers meanwhile is dropped.
            if (fileDeliveryDetached)
            {
                Connection.FileReceived += ConnectionFileReceived;
                fileDeliveryDetached = false;
            }

            // The background thread keeps the metadata retries off the thread raising Opened and
            // does not keep the process alive on exit.
            var thread = new Thread(Initialize) { Name = "InitBaseUnit", IsBackground = true };
            thread.Start();
        }

        private void ConnectionClosed(ISdkConnection connection)
        {
            if (connection != Connection)
            {
                return;
            }
            
            // Only file delivery is detached here; Opened and Closed stay subscribed, and
            // ConnectionOpened attaches it again.
            if (Connection != null)
            {
                Connection.FileReceived -= ConnectionFileReceived;
                fileDeliveryDetached = true;
            }
        }

        private void ConnectionFileReceived(string fileName, byte[] fileData)
        {
            log.Debug("Received file {0}", fileName);

            // File names without a registered handler are ignored.
            if (!asyncFileMap.ContainsKey(fileName))
            {
                return;
            }

            try
            {
                asyncFileMap[fileName](fileData);
            }
            catch (Exception exception)
            {
                // Handler exceptions go to BackgroundException instead of propagating into the
                // connection; with no subscriber they are dropped.
                if (BackgroundException != null)
                {
                    BackgroundException(exception);
                }
            }
        }

        /// <summary>
        /// Implements the dispose pattern.
        /// </summary>
        public void Dispose()
        {
            UnitsKeyValueClear();

            // As in Disconnect, the keep-alive is stopped and the handlers are detached.
            if (keepAlive != null && keepAlive.IsRunning)
            {
                keepAlive.Stop();
            }
            if (Connection == null)
            {
                return;
            }

            Connection.FileReceived -= ConnectionFileReceived;
            Connection.Opened -= ConnectionOpened;
            Connection.Closed -= ConnectionClosed;
            if (Connection.IsOpen)
            {
                Connection.Close();
            }
        }
    }
}
