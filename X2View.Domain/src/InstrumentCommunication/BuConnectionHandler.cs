/*
 * Keeps one base-unit link at a time across USB, Bluetooth and Ethernet, choosing the transport
 * from the connection mode and from whether a USB unit is attached. The constructor subscribes to
 * the USB and Bluetooth managers and starts a background loop that sleeps 100 ms between checks
 * and either starts Ethernet discovery or restarts Bluetooth scanning while reconnection is
 * active. Every link found, by any route, goes through OpenConnection, which builds a BaseUnit and
 * reports success only when that unit raises Initialized. Connection, ConnectedBu and the search
 * and reconnection flags are shared by that loop, the manager callbacks and the public calls.
 * Every outward event is posted to the dispatcher with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using X2Sdk.Connections;
using X2Sdk.Devices;
using X2Sdk.Discovery;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;
using X2View.Domain.Utilities;

namespace X2View.Domain.InstrumentCommunication
{
    /// <summary>
    /// Derives from ThreadHandler, whose Busy flag and DoWork method OpenConnection uses to wait
    /// for earlier work before it opens a link.
    /// </summary>
    public class BuConnectionHandler : ThreadHandler
    {
        /// <summary>
        /// Set by each StartScanningWithTimer call; while it is set and a scan is running,
        /// UpdateConnectionState reports Scanning. It is cleared when a search round ends with no
        /// manual search running, when a unit initializes, or when Bluetooth is stopped.
        /// </summary>
        private bool visualSearchOngoing;
        /// <summary>
        /// Set only by SearchBaseUnits; keeps visualSearchOngoing alive across search rounds until
        /// a unit connects, no preferred name is set, or 40 seconds pass since scanStartTime.
        /// </summary>
        private bool manualSearchOngoing;
        /// <summary>
        /// Set by Disconnect so that the next OnBuDisconnected does not open a reconnection window;
        /// that method resets it after one use.
        /// </summary>
        private bool wasDisconnectedManually;
        /// <summary>
        /// Length of the reconnection window opened by EnableReconnection: 7200 seconds, two hours.
        /// </summary>
        private const int maxReconnectionSeconds = 7200;
        /// <summary>
        /// While true the window can be planned but is not active, so the background loop does not
        /// restart scanning; held during connection attempts.
        /// </summary>
        private bool reconnectionLocked;       
        /// <summary>
        /// End of the reconnection window; MinValue means no window is planned.
        /// </summary>
        private DateTime reconnectionEndTime = DateTime.MinValue;        
        private ConnectionMode currentConnectionMode;
        /// <summary>
        /// Link being opened or held; it is replaced before each OpenConnection and cleared on
        /// close, failure or disconnect. The background loop and WasOrIsConnected treat any
        /// non-null value as a link in use.
        /// </summary>
        internal ISdkConnection Connection;
        private readonly InstrumentStatus instrumentStatus;
        /// <summary>
        /// Result of the last Ethernet discovery, replaced whole each time a search finishes.
        /// </summary>
        internal ReadOnlyCollection<IDiscoveredBaseUnit> FoundHttpBaseUnits;
        private readonly Dispatcher dispatcher;
        /// <summary>
        /// Names exposed through BaseUnitNames, refilled from whichever discovery reported last and
        /// cleared on a mode change.
        /// </summary>
        private readonly List<string> foundBaseUnitNames = new List<string>();
        private readonly HttpBaseUnitDiscovery httpBaseUnitDiscovery = new HttpBaseUnitDiscovery();
        /// <summary>
        /// Together with httpScanStarted, limits ScanForHttpBaseUnits to one start per 30 seconds
        /// unless a search result or an open attempt clears the flag first.
        /// </summary>
        private DateTime lastHttpScanTime;
        private bool httpScanStarted;
        private const int maxScanSeconds = 30;
        /// <summary>
        /// Stamped in OnBuDisconnected; for 1000 ms afterwards WasOrIsConnected still treats
        /// failures as coming from a connected unit.
        /// </summary>
        private DateTime lastDisconnectionTime;
        private const int maxDelayForConnectionFailed = 1000;
        private const int maxVisualManualSearchTime = 40;
        /// <summary>
        /// Set by each StartScanningWithTimer; measures both the 40 second manual search limit and
        /// the 60 second scan stop in BtConnectionManagerOnSearchFinished.
        /// </summary>
        private DateTime scanStartTime;
        internal BtConnectionManager BtConnectionManager = BtConnectionManager.Instance;

        public bool Connecting
        {
            get { return BtConnectionManager.IsConnecting; }
        }

        public bool Connected
        {
            get { return BtConnectionManager.IsConnected; }
        }

        /// <summary>
        /// Ethernet mode counts as active without Bluetooth; in the other modes active means the
        /// Bluetooth stack has been started.
        /// </summary>
        public bool Active
        {
            get { return CurrentConnectionMode == ConnectionMode.Ethernet || BtConnectionManager.IsBluetoothStarted; }
        }

        /// <summary>
        /// Any attached USB unit makes Bluetooth not capable, in line with StartOrStopBluetooth,
        /// which stops Bluetooth whenever USB is present.
        /// </summary>
        public bool Capable
        {
            get
            {
                return CurrentConnectionMode == ConnectionMode.Ethernet ||
                       (!HasUsbConnection && BtConnectionManager.IsCapable);
            }
        }

        /// <summary>
        /// Ethernet discovery counts only in Ethernet mode; Bluetooth scanning counts in every
        /// mode.
        /// </summary>
        public bool Scanning
        {
            get
            {
                return (CurrentConnectionMode == ConnectionMode.Ethernet && httpBaseUnitDiscovery.IsSearching) ||
                       BtConnectionManager.IsScanning;
            }
        }

        public event Action<ConnectionState> ConnectionStateChanged;
        public event EventHandler<InstrumentFailureArgs> ConnectionFailed;
        public event Action<ConnectionType> BuConnected;
        public event EventHandler BuDisconnected;
        public event EventHandler CapabilityChanged;
        public event EventHandler BaseunitsChanged;

        /// <summary>
        /// True from EnableReconnection until its two-hour window ends, even while a connection
        /// attempt holds the lock.
        /// </summary>
        public bool ReconnectionPlannedOrActive
        {
            get { return DateTime.Now < reconnectionEndTime; }
        }

        /// <summary>
        /// The window is open and no connection attempt holds the lock; the background loop
        /// restarts scanning only while this is true.
        /// </summary>
        public bool ReconnectionActive
        {
            get { return DateTime.Now < reconnectionEndTime && !reconnectionLocked; }
        }

        /// <summary>
        /// Marks the instrument Disconnected, subscribes to the manager events, takes up USB units
        /// already attached when in Normal mode, then starts HandleConnection on a background
        /// thread, which does not keep the process alive.
        /// </summary>
        internal BuConnectionHandler(Dispatcher dispatcher, ConnectionMode connectionMode,
            InstrumentStatus instrumentStatus)
        {
            CurrentConnectionState = ConnectionState.Undefined;
            this.dispatcher = dispatcher;
            currentConnectionMode = connectionMode;
            this.instrumentStatus = instrumentStatus;
            instrumentStatus.InstrumentState = InstrumentStates.Disconnected;
            UsbConnectionManager.Instance.ConnectionAvailable += UsbConnectionAvailable;
            UsbConnectionManager.Instance.ConnectionUnavailable += UsbConnectionUnavailable;
            BtConnectionManager.BtFailed += BtDeviceManagerFailed;
            BtConnectionManager.BaseunitsChanged += BtDeviceManagerBaseunitsChanged;
            BtConnectionManager.ConnectionAvailable += BtConnectionManagerConnectionAvailable;
            BtConnectionManager.ConnectionStateChanged += BtConnectionManagerConnectionStateChanged;
            BtConnectionManager.CapabilityChanged += BtConnectionManagerCapabilityChanged;
            BtConnectionManager.SearchFinished += BtConnectionManagerOnSearchFinished;

            // USB units attached before construction raise no ConnectionAvailable, so in Normal
            // mode each one is passed to the same handler by hand.
            if (connectionMode == ConnectionMode.Normal)
            {
                HandleAlreadyConnectedBUs();
            }

            new Thread(HandleConnection) {IsBackground = true}.Start();
        }

        /// <summary>
        /// Replays UsbConnectionAvailable for each attached unit; with two or more attached, each
        /// call returns before opening, because that handler opens only when exactly one unit is
        /// present.
        /// </summary>
        private void HandleAlreadyConnectedBUs()
        {
            ReadOnlyCollection<UsbSdkConnection> availableConnections = UsbConnectionManager.Instance.AvailableConnections;

            if (availableConnections.Count == 0)
            {
                return;
            }

            foreach (UsbSdkConnection connection in availableConnections)
            {
                UsbConnectionAvailable(connection);
            }
        }

        /// <summary>
        /// Detaches the handlers from the USB manager singleton when the object is finalized.
        /// </summary>
        ~BuConnectionHandler()
        {
            UsbConnectionManager.Instance.ConnectionAvailable -= UsbConnectionAvailable;
            UsbConnectionManager.Instance.ConnectionUnavailable -= UsbConnectionUnavailable;
        }

        public ConnectionState CurrentConnectionState { get; private set; }

        /// <summary>
        /// A real mode change clears the name list, notifies listeners, drops any open unit, then
        /// starts or stops Bluetooth for the new mode and starts a scan; setting the same mode does
        /// nothing.
        /// </summary>
        internal ConnectionMode CurrentConnectionMode
        {
            get { return currentConnectionMode; }
            set
            {
                if (value == currentConnectionMode)
                {
                    return;
                }

                currentConnectionMode = value;

                foundBaseUnitNames.Clear();
                OnBaseUnitsChanged(this, null);

                if (ConnectedBu != null && ConnectedBu.Connection != null)
                {
                    ConnectedBu.Disconnect();
                }

                StartOrStopBluetoothWithScan();
            }
        }

        public ReadOnlyCollection<string> BaseUnitNames
        {
            // ReadOnlyCollection wraps the live list, so later refills show through an instance a
            // caller already holds.
            get { return new ReadOnlyCollection<string>(foundBaseUnitNames); }
        }

        internal string PreferredBaseUnitName { get; set; }
        internal BaseUnit ConnectedBu { get; private set; }

        /// <summary>
        /// Background loop. It first applies the current mode to Bluetooth and starts a scan, then
        /// hooks Ethernet discovery results. After that it starts an HTTP search in Ethernet mode
        /// whenever no link is held, and restarts Bluetooth scanning when reconnection is active in
        /// Normal mode and Bluetooth is started but idle: not scanning, connecting or connected.
        /// </summary>
        private void HandleConnection()
        {
            StartOrStopBluetoothWithScan();

            httpBaseUnitDiscovery.SearchFinished += HttpBaseUnitDiscoverySearchFinished;

            while (true)
            {
                if (Connection == null && CurrentConnectionMode == ConnectionMode.Ethernet)
                {
                    ScanForHttpBaseUnits();
                }

                if (ReconnectionActive && CurrentConnectionMode == ConnectionMode.Normal && BtConnectionManager.IsBluetoothStarted &&
                    !BtConnectionManager.IsScanningStarted &&
                    !BtConnectionManager.IsConnecting && !BtConnectionManager.IsConnected)
                {
                    StartScanningWithTimer();
                }


                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Connects to a chosen unit over Bluetooth by name and address. The lock keeps the
        /// background loop from starting a scan while the old link is dropped and the new one is
        /// requested. The lock returns to its earlier value after the request, or is cleared if the
        /// request throws.
        /// </summary>
        public void ConnectBu(string name, string address)
        {
            bool oldReconnectionLocked = reconnectionLocked;
            reconnectionLocked = true;
            Disconnect();

            // Stored so that later Bluetooth search rounds reconnect to this unit when they see
            // its name.
            PreferredBaseUnitName = name;

            try
            {
                // False means no connection was started, so the state is recomputed from the
                // Bluetooth manager.
                if (!BtConnectionManager.TryCreateConnection(name, address))
                {
                    UpdateConnectionState();
                }
            }
            catch (Exception exception)
            {
                OnConnectionFailed(Failure.BluetoothErrorConnectionFailedUnknownReason, exception,
                    ConnectionType.Bluetooth);
                reconnectionLocked = false;

                return;
            }

            reconnectionLocked = oldReconnectionLocked;
        }

        /// <summary>
        /// Ignored in Ethernet mode. Otherwise USB takes precedence: Bluetooth is stopped, because
        /// HasUsbConnection is now true, and a unit that is the only one attached becomes
        /// Connection and is opened.
        /// </summary>
        private void UsbConnectionAvailable(UsbSdkConnection connection)
        {
            if (currentConnectionMode == ConnectionMode.Ethernet)
            {
                return;
            }

            instrumentStatus.ConnectionType = ConnectionType.Usb;

            StartOrStopBluetooth();

            // With more than one unit attached, none is opened automatically.
            if (UsbConnectionManager.Instance.AvailableConnections.Count > 1)
            {
                return;
            }

            // The previous link is kept so OpenConnection can wait for it to finish closing before
            // it opens this one.
            ISdkConnection oldConnection = Connection;
            Connection = connection;
            OpenConnection(connection, oldConnection);
        }

        /// <summary>
        /// After a USB unit leaves, Bluetooth restarts if no USB unit remains and the mode is not
        /// Ethernet, and a scan is requested either way.
        /// </summary>
        private void UsbConnectionUnavailable(UsbSdkConnection connection)
        {
            StartOrStopBluetoothWithScan();
        }

        /// <summary>
        /// Starts at most one HTTP discovery at a time. httpScanStarted stays set after a start
        /// until a result without the preferred unit or a finished open attempt clears it; after 30
        /// seconds it is ignored. For example, a search started at t=0 whose flag was never cleared
        /// blocks new starts until the first loop pass after t=30 s.
        /// </summary>
        private void ScanForHttpBaseUnits()
        {
            if (httpBaseUnitDiscovery.IsSearching)
            {
                return;
            }

            if ((DateTime.Now - lastHttpScanTime).TotalSeconds > maxScanSeconds)
            {
                httpScanStarted = false;
            }

            if (httpScanStarted)
            {
                return;
            }

            httpScanStarted = true;
            lastHttpScanTime = DateTime.Now;
            // Results arrive in HttpBaseUnitDiscoverySearchFinished, which HandleConnection
            // subscribed.
            httpBaseUnitDiscovery.StartSearch(dispatcher);
        }

        /// <summary>
        /// Publishes the discovered names, then opens an HTTP link to the preferred unit if it is
        /// among them. If it is missing, the flag is cleared so the next loop pass searches again
        /// at once. A match that is not an HttpDiscoveredBaseUnit is skipped with the flag still
        /// set, so the next search waits out the 30 second limit.
        /// </summary>
        private void HttpBaseUnitDiscoverySearchFinished(ReadOnlyCollection<IDiscoveredBaseUnit> baseUnits)
        {
            FoundHttpBaseUnits = baseUnits;

            foundBaseUnitNames.Clear();
            foundBaseUnitNames.AddRange(baseUnits.Select(x => x.Name));
            OnBaseUnitsChanged(this, null);

            if (!foundBaseUnitNames.Contains(PreferredBaseUnitName))
            {
                httpScanStarted = false;
                return;
            }

            // First cannot throw here, because the name was just found in a list built from the
            // same collection.
            var discoveredBaseUnit =
                baseUnits.First(x => x.Name == PreferredBaseUnitName) as HttpDiscoveredBaseUnit;

            if (discoveredBaseUnit == null)
            {
                return;
            }

            instrumentStatus.ConnectionType = ConnectionType.Ethernet;
            ISdkConnection oldConnection = Connection;
            Connection = new HttpSdkConnection(discoveredBaseUnit.Address);
            OpenConnection(Connection, oldConnection);
        }

        /// <summary>
        /// Marks the instrument Connecting and hooks Closed. It then waits for the previous link to
        /// close and for earlier DoWork work to finish, builds a BaseUnit on the new link and opens
        /// the link through DoWork. Success is reported later, when the BaseUnit raises
        /// Initialized.
        /// </summary>
        private void OpenConnection(ISdkConnection connection, ISdkConnection oldConnection)
        {
            instrumentStatus.InstrumentState = InstrumentStates.Connecting;
            // Hooked before opening, so a close that happens during the open still reaches
            // ConnectionClosed.
            connection.Closed += ConnectionClosed;

            WaitForOldConnectionToClose(oldConnection);

            // Polls every 100 ms and pumps Windows Forms messages, so a caller on the UI thread
            // keeps handling messages while it waits.
            while (Busy)
            {
                Thread.Sleep(100);
                System.Windows.Forms.Application.DoEvents();
            }

            DoWork(() =>
            {
                ConnectionType thisConnectionType = GetConnectionType(connection);

                try
                {
                    // ConnectedBu and its Initialized handler are in place before Open, so
                    // ConnectedBuInitialized can finish the connection whenever the unit raises
                    // it.
                    ConnectedBu = new BaseUnit(connection);
                    ConnectedBu.Initialized += ConnectedBuInitialized;
                    connection.Open(dispatcher);
                }
                    
                catch (ConnectionException e)
                {
                    // Errors from a connection that has since been replaced are ignored.
                    // AlreadyConnected is not reported but still clears the connection.
                    if (e.Connection == Connection || e.Connection == null)
                    {
                        if (e.Error != ConnectionError.AlreadyConnected)
                        {
                            // The failure kind follows the link type: Bluetooth links get the
                            // Bluetooth unknown-reason failure, USB and Ethernet links the generic
                            // one.
                            OnConnectionFailed((thisConnectionType == ConnectionType.Bluetooth) ? Failure.BluetoothErrorConnectionFailedUnknownReason : Failure.ConnectionFailUnknownReason, e, thisConnectionType);
                        }
                        
                        Connection = null;
                    }
                }
                catch (Exception e)
                {
                    OnConnectionFailed((thisConnectionType == ConnectionType.Bluetooth) ? Failure.BluetoothErrorConnectionFailedUnknownReason : Failure.ConnectionFailUnknownReason, e, thisConnectionType);
                    Connection = null;
                }
                finally
                {
                    // Every open attempt, whether it succeeds or fails, lets the next HTTP search
                    // start without waiting 30 seconds.
                    httpScanStarted = false;
                }
            });
        }

        /// <summary>
        /// Blocks the calling thread, polling every 200 ms, until the old link reports closed; it
        /// returns at once for null and has no time limit.
        /// </summary>
        private static void WaitForOldConnectionToClose(ISdkConnection oldConnection)
        {
            while (oldConnection != null && oldConnection.IsOpen)
            {
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Last step of a successful connect: marks the instrument Connected, ends both search
        /// flags, recomputes the state and raises BuConnected, which also closes any reconnection
        /// window.
        /// </summary>
        private void ConnectedBuInitialized()
        {
            instrumentStatus.InstrumentState = InstrumentStates.Connected;
            EndManualAndVisualSearch();
            UpdateConnectionState();
            OnBuConnected();
        }

        /// <summary>
        /// Handles Closed for every link that has been opened. The BaseUnit is disconnected only if
        /// it belongs to the closing link; Connection is cleared and OnBuDisconnected runs in every
        /// case.
        /// </summary>
        private void ConnectionClosed(ISdkConnection connection)
        {
            if (ConnectedBu != null && ConnectedBu.Connection == connection)
            {
                ConnectedBu.Disconnect();
            }

            Connection = null;
            OnBuDisconnected();
        }


        /// <summary>
        /// Opens a reconnection window for a Bluetooth failure on a unit that is or was just
        /// connected, unless a window is already planned. It always unlocks reconnection and marks
        /// the instrument Disconnected before posting ConnectionFailed.
        /// </summary>
        private void OnConnectionFailed(Failure failure, Exception e, ConnectionType connectionType)
        {
            if (!ReconnectionPlannedOrActive && WasOrIsConnected && connectionType == ConnectionType.Bluetooth)
            {
                EnableReconnection();
            }

            reconnectionLocked = false;

            instrumentStatus.InstrumentState = InstrumentStates.Disconnected;

            if (ConnectionFailed == null)
            {
                return;
            }

            // WasOrIsConnected is read again after the state was set to Disconnected, so here only
            // a held Connection or the 1000 ms grace period can make it true.
            InstrumentFailureArgs args = new InstrumentFailureArgs(failure, e, connectionType, WasOrIsConnected);
            dispatcher.BeginInvoke(DispatcherPriority.Normal, ConnectionFailed, this, args);
        }

        /// <summary>
        /// Closes the window and locks, so ReconnectionActive stays false until EnableReconnection
        /// runs.
        /// </summary>
        private void DisableReconnection()
        {
            reconnectionEndTime = DateTime.MinValue;
            reconnectionLocked = true;
        }

        /// <summary>
        /// Opens a 7200 second window from now and unlocks; a second call restarts the window.
        /// </summary>
        private void EnableReconnection()
        {
            reconnectionEndTime = DateTime.Now.AddSeconds(maxReconnectionSeconds);
            reconnectionLocked = false;
        }

        /// <summary>
        /// A successful connect ends any reconnection window before BuConnected is posted with the
        /// link type current at that moment.
        /// </summary>
        private void OnBuConnected()
        {
            DisableReconnection();

            if (BuConnected == null)
            {
                return;
            }

            dispatcher.BeginInvoke(DispatcherPriority.Normal, BuConnected, CurrentConnectionType);
        }

        /// <summary>
        /// True while the instrument is Connected, while any Connection is held, or within 1000 ms
        /// of the last disconnection. For example, with a disconnection at t=0, a failure at t=800
        /// ms still counts and one at t=1200 ms does not.
        /// </summary>
        private bool WasOrIsConnected
        {
            get
            {
                if (instrumentStatus.InstrumentState == InstrumentStates.Connected)
                {
                    return true;
                }

                if (Connection != null)
                {
                    return true;
                }

                if (lastDisconnectionTime.AddMilliseconds(maxDelayForConnectionFailed) > DateTime.Now)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Tears the unit down: unhooks Initialized, clears Connection and ConnectedBu, stamps the
        /// time and, unless Disconnect set the manual flag, opens a reconnection window. Resetting
        /// the flag here makes it affect only this one disconnection.
        /// </summary>
        private void OnBuDisconnected()
        {
            if (ConnectedBu != null)
            {
                ConnectedBu.Initialized -= ConnectedBuInitialized;
            }

            Connection = null;
            instrumentStatus.InstrumentState = InstrumentStates.Disconnected;

            ConnectedBu = null;
            lastDisconnectionTime = DateTime.Now;

            if (!wasDisconnectedManually)
            {
                EnableReconnection();
            }

            wasDisconnectedManually = false;

            if (BuDisconnected == null)
            {
                return;
            }


            dispatcher.BeginInvoke(DispatcherPriority.Normal, BuDisconnected, this, (object)null);
        }

        /// <summary>
        /// A link that is no longer open is just dropped, with no events. An open link is closed
        /// through the BaseUnit when there is one, otherwise directly, and the manual flag makes
        /// the following OnBuDisconnected skip reconnection.
        /// </summary>
        internal void Disconnect()
        {
            if (Connection == null)
            {
                return;
            }

            if (!Connection.IsOpen)
            {
                Connection = null;
                return;
            }

            wasDisconnectedManually = true;

            if (ConnectedBu != null)
            {
                ConnectedBu.Disconnect();
            }
            else
            {
                Connection.Close();
            }
        }

        /// <summary>
        /// None unless a link is held and open.
        /// </summary>
        public ConnectionType CurrentConnectionType
        {
            get
            {
                if (Connection == null || !Connection.IsOpen)
                {
                    return ConnectionType.None;
                }

                return GetConnectionType(Connection);
            }
        }

        /// <summary>
        /// Maps the link's class to its transport; null and unknown classes give None.
        /// </summary>
        private static ConnectionType GetConnectionType(ISdkConnection connection)
        {
            if (connection == null)
            {
                return ConnectionType.None;
            }

            if (connection is HttpSdkConnection)
            {
                return ConnectionType.Ethernet;
            }

            if (connection is BtSdkConnection)
            {
                return ConnectionType.Bluetooth;
            }

            if (connection is UsbSdkConnection)
            {
                return ConnectionType.Usb;
            }

            return ConnectionType.None;
        }

        /// <summary>
        /// Counts any attached USB unit, whether or not it is the link in use.
        /// </summary>
        private static bool HasUsbConnection
        {
            get { return UsbConnectionManager.Instance.AvailableConnections.Count > 0; }
        }

        /// <summary>
        /// Handles a link offered by the Bluetooth manager. It is ignored in Ethernet mode or when
        /// the instrument is already Connected; otherwise it becomes Connection, is opened the same
        /// way as a USB link, and the state is recomputed.
        /// </summary>
        private void BtConnectionManagerConnectionAvailable(UsbSdkConnection connection)
        {
            if (currentConnectionMode == ConnectionMode.Ethernet)
            {
                return;
            }

            instrumentStatus.ConnectionType = ConnectionType.Bluetooth;

            if (instrumentStatus.InstrumentState == InstrumentStates.Connected)
            {
                return;
            }

            ISdkConnection oldConnection = Connection;
            Connection = connection;
            OpenConnection(connection, oldConnection);
            UpdateConnectionState();
        }

        /// <summary>
        /// Maps each Bluetooth manager error to a Failure and reports it; any other exception type
        /// becomes the Bluetooth unknown-reason failure. A ConnectionException from a replaced link
        /// is not reported, but the state is still recomputed at the end.
        /// </summary>
        private void BtDeviceManagerFailed(string message, Exception exception)
        {
            // A ComException with ScanTimeOut error is reported as a scan timeout.
            // ConnectionExceptions from a connection that has since been replaced are ignored.
            if (exception is ComException)
            {
                if (((ComException) exception).Error == ComError.ScanTimeOut)
                {
                    OnConnectionFailed(Failure.ScanningProcessTimedout, exception, ConnectionType.Bluetooth);
                }
                else
                {
                    OnConnectionFailed(Failure.BluetoothErrorConnectionFailedUnknownReason, exception,
                        ConnectionType.Bluetooth);
                }
            }
            else if (exception is ConnectionException)
            {
                if (((ConnectionException) exception).Connection == Connection ||
                    (((ConnectionException) exception).Connection == null))
                {
                    // Set before the error kind is checked, so an AlreadyConnected error that is
                    // not reported still leaves the instrument Disconnected.
                    instrumentStatus.InstrumentState = InstrumentStates.Disconnected;

                    if (((ConnectionException) exception).Error == ConnectionError.AlreadyConnected)
                    {
                        NotifyIfConnectedToOtherPc(exception);
                    }
                    else if (((ConnectionException) exception).Error == ConnectionError.BaseunitConnectedOtherPcBth)
                    {
                        OnConnectionFailed(Failure.BaseunitConnectedOtherPcBth, exception, ConnectionType.Bluetooth);
                    }
                    else if (((ConnectionException) exception).Error == ConnectionError.BaseunitDistantOrAdapterNotAttached)
                    {
                        OnConnectionFailed(Failure.BaseunitDistantOrAdapterNotAttached, exception,
                            ConnectionType.Bluetooth);
                    }
                    else
                    {
                        OnConnectionFailed(Failure.BluetoothErrorConnectionFailedUnknownReason, exception,
                            ConnectionType.Bluetooth);
                    }
                }
            }
            else
            {
                OnConnectionFailed(Failure.BluetoothErrorConnectionFailedUnknownReason, exception,
                    ConnectionType.Bluetooth);
            }

            UpdateConnectionState();
        }

        /// <summary>
        /// AlreadyConnected is reported as another PC holding the unit only when no USB unit is
        /// attached.
        /// </summary>
        private void NotifyIfConnectedToOtherPc(Exception exception)
        {
            if (UsbConnectionManager.Instance.AvailableConnections.Count == 0)
            {
                OnConnectionFailed(Failure.BaseunitConnectedOtherPcBth, exception, ConnectionType.Bluetooth);
            }
        }

        /// <summary>
        /// When Bluetooth becomes capable a scan starts at once; listeners are notified whether it
        /// was gained or lost.
        /// </summary>
        private void BtConnectionManagerCapabilityChanged(bool on)
        {
            if (on)
            {
                StartScanningWithTimer();
            }

            if (CapabilityChanged == null)
            {
                return;
            }

            dispatcher.BeginInvoke(DispatcherPriority.Normal, CapabilityChanged, this, (object)null);
        }

        /// <summary>
        /// Copies the Bluetooth manager's names into the shared list and notifies listeners.
        /// </summary>
        private void BtDeviceManagerBaseunitsChanged()
        {
            foundBaseUnitNames.Clear();
            foundBaseUnitNames.AddRange(BtConnectionManager.BaseUnitNames);
            OnBaseUnitsChanged(this, null);
        }

        private void BtConnectionManagerConnectionStateChanged()
        {
            UpdateConnectionState();
        }

        /// <summary>
        /// The checks run in priority order, and the first match wins: Inactive, Connecting,
        /// Scanning during a visual search, Connected, then Standby. Connected but not yet
        /// initialized shows as WaitingForApps. While a USB or Ethernet link is held, the state is
        /// that link's, not Bluetooth's, and is left as it is.
        /// </summary>
        private void UpdateConnectionState()
        {
            ConnectionType linkType = GetConnectionType(Connection);
            if (linkType == ConnectionType.Usb || linkType == ConnectionType.Ethernet)
            {
                return;
            }

            // Compared at the end, so ConnectionStateChanged is posted only when the state really
            // changes.
            ConnectionState stateBefore = CurrentConnectionState;

            if (!Active)
            {
                CurrentConnectionState = ConnectionState.Inactive;
                instrumentStatus.SetInstrumentStateIgnoreSame(InstrumentStates.Disconnected);
            }
            else if (Connecting)
            {
                CurrentConnectionState = ConnectionState.Connecting;
                instrumentStatus.SetInstrumentStateIgnoreSame(InstrumentStates.Connecting);
            }
            else if (BtConnectionManager.IsScanningStarted && visualSearchOngoing)
            {
                // During a visual search the state shows Scanning even when a unit is connected;
                // the instrument state is forced to Disconnected only when none is.
                CurrentConnectionState = ConnectionState.Scanning;

                if (!Connected)
                {
                    instrumentStatus.SetInstrumentStateIgnoreSame(InstrumentStates.Disconnected);
                }
            }
            else if (Connected)
            {
                CurrentConnectionState = instrumentStatus.InstrumentState == InstrumentStates.Connecting
                    ? ConnectionState.WaitingForApps
                    : ConnectionState.Connected;
            }
            else
            {
                CurrentConnectionState = ConnectionState.Standby;
                instrumentStatus.SetInstrumentStateIgnoreSame(InstrumentStates.Disconnected);
            }

            if (stateBefore != CurrentConnectionState)
            {
                OnConnectionStateChanged();
            }
        }

        private void StartOrStopBluetoothWithScan()
        {
            StartOrStopBluetooth();
            StartScanningWithTimer();
        }

        /// <summary>
        /// Bluetooth runs only outside Ethernet mode and with no USB unit attached; stopping it
        /// also ends both search flags.
        /// </summary>
        private void StartOrStopBluetooth()
        {
            if (currentConnectionMode == ConnectionMode.Ethernet || HasUsbConnection)
            {
                if (BtConnectionManager.IsBluetoothStarted)
                {
                    BtConnectionManager.StopBt();
                    EndManualAndVisualSearch();
                }

                return;
            }

            if (!BtConnectionManager.IsBluetoothStarted)
            {
                BtConnectionManager.StartBt();
            }
        }

        private void EndManualAndVisualSearch()
        {
            visualSearchOngoing = false;
            manualSearchOngoing = false;
        }

        private void OnConnectionStateChanged()
        {
            if (ConnectionStateChanged != null)
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, ConnectionStateChanged, CurrentConnectionState);
            }
        }

        /// <summary>
        /// sender and e are passed on unchanged; the calls in this class pass this and null.
        /// </summary>
        private void OnBaseUnitsChanged(object sender, EventArgs e)
        {
            if (BaseunitsChanged == null)
            {
                return;
            }

            dispatcher.BeginInvoke(DispatcherPriority.Normal, BaseunitsChanged, sender, e);
        }

        /// <summary>
        /// Only in Normal mode: marks a manual search, which keeps the Scanning state through
        /// search rounds for up to 40 seconds, then starts a scan.
        /// </summary>
        internal void SearchBaseUnits()
        {
            if (CurrentConnectionMode != ConnectionMode.Normal)
            {
                return;
            }

            manualSearchOngoing = true;
            StartScanningWithTimer();
        }

        /// <summary>
        /// Runs after each Bluetooth search round. It decides whether the manual and visual
        /// searches go on, refills the name list and, if the preferred unit was seen and nothing is
        /// connected, requests a connection while holding the reconnection lock. Last, a scan that
        /// started more than 60 seconds ago is stopped unless a reconnection window is open.
        /// </summary>
        private void BtConnectionManagerOnSearchFinished()
        {
            // For example, with a manual search started at t=0, a round ending at t=30 s keeps it
            // going and the first round ending after t=40 s ends it, unless a connect or an empty
            // preferred name ended it sooner.
            if (Connected || string.IsNullOrEmpty(PreferredBaseUnitName) ||
                manualSearchOngoing && DateTime.Now.Subtract(scanStartTime).TotalSeconds > maxVisualManualSearchTime)
            {
                manualSearchOngoing = false;
            }

            if (!manualSearchOngoing)
            {
                visualSearchOngoing = false;
            }

            foundBaseUnitNames.Clear();
            foundBaseUnitNames.AddRange(BtConnectionManager.BaseUnitNames);

            if (!Connected && !string.IsNullOrEmpty(PreferredBaseUnitName) &&
                BtConnectionManager.BaseUnitNames.Contains(PreferredBaseUnitName))
            {
                // Locked so the background loop does not restart scanning while the request is
                // pending. A false result recomputes the state and returns, which skips the 60
                // second scan check below.
                reconnectionLocked = true;

                try
                {
                    if (!BtConnectionManager.TryCreateConnection(PreferredBaseUnitName, null))
                    {
                        UpdateConnectionState();

                        return;
                    }
                }
                catch (Exception exception)
                {
                    OnConnectionFailed(Failure.BluetoothErrorConnectionFailedUnknownReason, exception,
                        ConnectionType.Bluetooth);
                    reconnectionLocked = false;
                }
            }

            UpdateConnectionState();

            // For example, if scanStartTime was 75 s ago and no window is open, the scan is
            // stopped; at 50 s, or with a window open, it keeps running.
            if (!BtConnectionManager.IsScanningStarted || !(DateTime.Now.Subtract(scanStartTime).TotalSeconds > 60) ||
                ReconnectionPlannedOrActive)
            {
                return;
            }

            BtConnectionManager.StopScan();
        }

        /// <summary>
        /// Restarts the scan clock, turns the visual search on, requests a Bluetooth scan and
        /// recomputes the state.
        /// </summary>
        private void StartScanningWithTimer()
        {
            scanStartTime = DateTime.Now;
            visualSearchOngoing = true;
            BtConnectionManager.StartScan();
            UpdateConnectionState();
        }

        /// <summary>
        /// Gives the held link's address only while Connected, which reads the Bluetooth manager's
        /// IsConnected, is true; otherwise null.
        /// </summary>
        public string ConnectionAddress
        {
            get
            {
                if (Connection == null)
                {
                    return null;
                }

                if (!Connected)
                {
                    return null;
                }

                return Connection.Address;
            }
        }
    }
}
