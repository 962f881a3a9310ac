using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;

using HidLib;
using HidLib.Bth;
using NLog;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;

using ConnectionError = X2Sdk.Exceptions.ConnectionError;
using EventArgsConnectFailure = HidLib.Bth.EventArgsConnectFailure;

namespace X2Sdk.Connections
{
    /// <summary>
    ///   <para>Exposes user-accessible control and information regarding the available bluetooth connections.</para>
    /// <para>Implements a singleton which is initialized once and globally accessible while running.</para>
    /// </summary>
    public class BtConnectionManager
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The singleton captures the dispatcher of the thread that runs the type initializer.
        /// Every event except the one raised in StartScan is queued to that dispatcher.
        /// </summary>
        private static readonly BtConnectionManager instance = new BtConnectionManager(Dispatcher.CurrentDispatcher);

        /// <summary>
        /// Calls are queued with the priority-first BeginInvoke overloads, the ones Mono's WindowsBase
        /// implements.
        /// </summary>
        private readonly Dispatcher dispatcher;

        private readonly BthDeviceManager btDeviceManager = new BthDeviceManager();

        /// <summary>
        /// Makes the test-and-set in TryCreateConnection atomic, so two concurrent callers cannot
        /// both start an attempt.
        /// </summary>
        private readonly object isStartingConnectionLock = new object();

        /// <summary>
        /// Holds the names last reported. It lets a BaseunitsChanged from the device manager be
        /// compared against the previous set before subscribers are told.
        /// </summary>
        private readonly List<string> lastFoundBaseUnitNames = new List<string>();

        private BtSdkConnection connection;

        /// <summary>
        /// Set when TryCreateConnection claims an attempt. It is cleared when the attempt ends:
        /// opened, connected, connecting changed, canceled, failed, or a background exception.
        /// </summary>
        private bool isStartingConnection;

        private BtConnectionManager(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;

            this.btDeviceManager.BaseunitsChanged += this.BtDeviceManager_BaseunitsChanged;
            this.btDeviceManager.CapabilityChanged += this.BtDeviceManager_CapabilityChanged;
            this.btDeviceManager.ConnectionFailed += this.BtDeviceManager_ConnectionFailed;
            this.btDeviceManager.DeviceConnected += this.BtDeviceManagerOnDeviceConnected;
            this.btDeviceManager.DeviceDisconnected += this.BtDeviceManagerOnDeviceDisconnected;
            this.btDeviceManager.ScanningTimedOut += this.BtDeviceManagerOnScanningTimedOut;
            // Scan state and adapter activation changes both map straight onto
            // ConnectionStateChanged.
            this.btDeviceManager.ScanStateChanged += this.OnConnectionStateChanged;
            this.btDeviceManager.ActivationChanged += this.OnConnectionStateChanged;
            this.btDeviceManager.ConnectingChanged += this.BtDeviceManagerOnConnectingChanged;
            this.btDeviceManager.ConnectionCanceled += this.BtDeviceManagerOnConnectionCanceled;
        }

        /// <summary>
        /// Releases the attempt flag and tears down any pending connection. That teardown also
        /// raises ConnectionStateChanged when a connection was held.
        /// </summary>
        private void BtDeviceManagerOnConnectionCanceled(object sender, EventArgs eventArgs)
        {
            log.Debug("BtDeviceManagerOnConnectionCanceled");
            this.isStartingConnection = false;
            this.HandleDisconnectedDevice(sender);
        }

        /// <summary>
        /// Implements singleton
        /// </summary>
        /// <returns>BtConnectionManager</returns>
        public static BtConnectionManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the Bluetooth adapter is active.
        /// </summary>
        public bool IsBluetoothStarted
        {
            get { return this.btDeviceManager.Active; }
        }

        /// <summary>
        /// Gets a value indicating the Bluetooth status, true if it's connecting, false otherwise.
        /// </summary>
        /// <value>
        ///   bool.
        /// </value>
        public bool IsConnecting
        {
            get { return this.btDeviceManager.Connecting; }
        }

        /// <summary>
        /// Gets a value indicating the Bluetooth status, true if it's connected, false otherwise.
        /// </summary>
        /// <value>
        ///   bool.
        /// </value>
        public bool IsConnected
        {
            get { return this.btDeviceManager.Connected; }
        }

        /// <summary>
        /// Gets a value indicating whether a Bluetooth connection is possible.
        /// </summary>
        public bool IsCapable
        {
            get { return this.btDeviceManager.Capable; }
        }

        /// <summary>
        /// Gets a value indicating the Bluetooth scanning status, true if it's scanning, false otherwise.
        /// Note that only the classic scanning is considered.
        /// Indicates whether or not one or more devices have been discovered
        /// by the host radio that have not yet been enumerated.
        /// </summary>
        /// <value>
        ///   bool.
        /// </value>
        public bool IsScanning
        {
            get { return this.btDeviceManager.Scanning; }
        }

        /// <summary>
        /// True if the bluetooth adapter is in device discovery mode, false otherwise.
        /// </summary>
        public bool IsScanningStarted
        {
            get
            {
                return this.btDeviceManager.ScanInProgress;
            }
        }

        /// <summary>
        /// Occurs when connection related status (e.g. Connecting/Connected/Active/..) changed,
        /// Note this would receive a burst of events.
        /// </summary>
        public event Action ConnectionStateChanged;

        /// <summary>
        /// Occurs when the available <see cref="connection" /> is available for use, eg after BT connection enters the connected state.
        /// </summary>
        public event Action<UsbSdkConnection> ConnectionAvailable;

        /// <summary>
        /// Occurs when baseunits as found by the BtConnectionManager changed (found or lost a baseunit).
        /// This may occur multiple times before a final search results is found.
        /// </summary>
        public event Action BaseunitsChanged;

        /// <summary>
        /// Occurs when capability related to a bluetooth connection changed (found or lost a capable of bluetooth connection).
        /// </summary>
        public event Action<bool> CapabilityChanged;

        /// <summary>
        /// Occurs when Bluetooth Fails in a specific way, e.g. during/before a connection attempt, or the background thread encounters an exception.
        /// </summary>
        public event Action<string, Exception> BtFailed;

        /// <summary>
        /// Occurs when a scan for base units is finished.
        /// </summary>
        public event Action SearchFinished;

        /// <summary>
        /// Gets a readonly list of the available BaseunitNames at this time.
        /// </summary>
        public List<string> BaseUnitNames
        {
            get { return this.btDeviceManager.BaseunitNames; }
        }

        #region Bluetooth Connection Methods

        /// <summary>
        /// Turns on the Bluetooth receiver/adapter.
        /// </summary>
        public void StartBt()
        {
            this.btDeviceManager.Start();
        }

        /// <summary>
        /// Turns off the Bluetooth receiver/adapter.
        /// </summary>
        public void StopBt()
        {
            this.btDeviceManager.Stop();
        }

        /// <summary>
        /// <para>Only if it's not in searching mode this method starts discovery to search for base units.</para>
        /// <para>If it's in searching mode, it will do nothing.</para>
        /// </summary>
        public void StartScan()
        {
            // Returns without a state notification when a scan is already running, so repeated
            // calls raise no extra events.
            if (this.btDeviceManager.ScanInProgress)
            {
                return;
            }

            this.btDeviceManager.StartDiscovery();
            if (this.ConnectionStateChanged != null)
            {
                // Raised synchronously on the caller's thread, unlike the dispatcher-queued
                // notifications elsewhere in this class.
                this.ConnectionStateChanged();
            }
        }

        /// <summary>
        /// Stops searching for base units (disables discovery).
        /// </summary>
        public void StopScan()
        {
            this.btDeviceManager.StopDiscovery();
        }

        /// <summary>
        /// Trys to create a Bluetooth connection for a base unit with the specified<paramref name="baseUnitName"/>.
        /// </summary>
        /// <param name="baseUnitName">
        /// The base unit name to connect to.
        /// </param>
        /// <param name="address">Optional paramater - quick connect to the device by the mac address, used when the baseUnitName is not in the found list.</param>
        /// <returns>
        /// The result of connection: true - connection tryings was started, false - connection tryings was mised
        /// </returns>
        public bool TryCreateConnection(string baseUnitName, string address = null)
        {
            // A second caller arriving while an attempt is claimed gets false at once.
            lock (this.isStartingConnectionLock)
            {
                if (this.isStartingConnection)
                {
                    return false;
                }
                this.isStartingConnection = true;
            }
            log.Debug("Lets try to connect " + baseUnitName + "...");

            // Refuse when a link exists or is being made. The claimed flag must be released on
            // every early return, or later calls keep returning false.
            if (this.btDeviceManager.Connected ||
                this.btDeviceManager.Connecting ||
                (this.connection != null && this.connection.IsOpen))
            {
                this.isStartingConnection = false;
                return false;
            }

            // The requested name is not among the devices currently found. With an address,
            // connect to it directly; without one, report false.
            if (this.btDeviceManager.BaseunitNames.All(x => x != baseUnitName))
            {
                // Baseunit is removed from last search

                if (!string.IsNullOrEmpty(address))
                {
                    StopScan();
                    log.Debug("Tries fast connect to " + address);
                    try
                    {
                        // No BtSdkConnection is created on this path.
                        // BtDeviceManagerOnConnectingChanged builds one from the device manager's
                        // Baseunit once the link is connected.
                        this.btDeviceManager.ConnectAddr(address);
                        return true;
                    }
                    catch (Exception)
                    {
                        HandleDisconnectedDevice(this);
                        // Exceptions on the by-address path propagate to the caller, whereas the
                        // by-name path below returns false instead.
                        throw;
                    }
                    finally
                    {
                        // Runs on success too, so on this path the flag is cleared as soon as
                        // ConnectAddr returns.
                        this.isStartingConnection = false;
                    }
                }
                else
                {
                    log.Debug("No matched preferred base unit name" + " (" + baseUnitName + ")");
                    this.isStartingConnection = false;
                    return false;
                }

            }

            StopScan();
            // If there was no address, but we found a baseunitName with the given name in the list, we connect to that.
            log.Debug("found " + baseUnitName);
            try
            {
                // If several devices share the name, the first in BaseunitDevices is used. If none
                // matches, First throws and the catch below returns false.
                BthDevice device = this.btDeviceManager.BaseunitDevices.First(x => x.Info.DeviceName == baseUnitName);
                
                this.connection = new BtSdkConnection(device);
                
                string addr = this.btDeviceManager.GetMacAddr(device.Info.DeviceName);
                // A device whose address cannot be resolved ends the attempt with false, and the
                // connection made for it is dropped.
                if (addr == null)
                {
                    this.connection = null;
                    this.isStartingConnection = false;
                    return false;
                }

                // Handlers are attached before ConnectAddr so this connection's events reach the
                // manager from the start. HandleDisconnectedDevice detaches them again.
                this.connection.BackgroundException += this.ConnectionOnBackgroundException;
                this.connection.Opened += this.ConnectionOnOpened;
                this.btDeviceManager.ConnectAddr(addr);
            
            }
            catch (Exception)
            {
                // Any failure on this path is reported as false, not thrown.
                // HandleDisconnectedDevice does nothing when no connection was created yet.
                HandleDisconnectedDevice(this);
                return false;
            }

            // No exceptions, so a connection attempt is in progress.
            return true;
        }

        /// <summary>
        /// Opening the connection marks the end of the attempt.
        /// </summary>
        private void ConnectionOnOpened(ISdkConnection connection)
        {
            log.Debug("ConnectionOnOpened");
            this.isStartingConnection = false;
        }

        #endregion

        #region Events Implementation

        #region BT Connection related

        private void BtDeviceManagerOnDeviceDisconnected(object sender, EventArgsLinkConnectivity eventArgsLinkConnectivity)
        {
            this.HandleDisconnectedDevice(sender);
        }

        /// <summary>
        /// Does nothing, and raises no state event, when no connection is held. Otherwise it
        /// closes, detaches handlers, drops the reference, and only then notifies.
        /// </summary>
        private void HandleDisconnectedDevice(object sender)
        {
            if (this.connection == null)
            {
                return;
            }

            this.connection.Close();
            this.connection.BackgroundException -= this.ConnectionOnBackgroundException;
            this.connection.Opened -= this.ConnectionOnOpened;
            this.connection = null;
            this.OnConnectionStateChanged(sender, null);
        }
        private void BtDeviceManagerOnDeviceConnected(object sender, EventArgsLinkConnectivity eventArgsLinkConnectivity)
        {
            this.isStartingConnection = false;
            this.OnConnectionStateChanged(sender, null);
        }

        /// <summary>
        /// Wraps the library's failure in a ConnectionException whose error is derived from the
        /// Win32Exception's NativeErrorCode.
        /// </summary>
        private void BtDeviceManager_ConnectionFailed(object sender, EventArgsConnectFailure e)
        {
            // extract proper connect error
            int errorCode = GetErrorCode(e.Exception);
            this.OnBtFailed(
                "Bluetooth connection failure",
                new ConnectionException(null, "Bluetooth connection failure", GetConnectionError(errorCode), e.Exception));
        }

        /// <summary>
        /// Checks the exception itself, then one level of InnerException, for a Win32Exception.
        /// Returns -1 when neither is one.
        /// </summary>
        private static int GetErrorCode(Exception exception)
        {
            if (exception == null)
            {
                return -1;
            }

            var nativeException = exception as System.ComponentModel.Win32Exception ??
                                  exception.InnerException as System.ComponentModel.Win32Exception;

            if (nativeException != null)
            {
                return nativeException.NativeErrorCode;
            }
            return -1;
        }

        /// <summary>
        /// Only these two codes are recognised; every other value, including -1, becomes Unknown.
        /// </summary>
        private static ConnectionError GetConnectionError(int errorCode)
        {
            switch (errorCode)
            {
                case 0x274c:
                    return ConnectionError.BaseunitDistantOrAdapterNotAttached;
                case 0x2750:
                    return ConnectionError.BaseunitConnectedOtherPcBth;
                default:
                    return ConnectionError.Unknown;
            }
        }

        /// <summary>
        /// While an attempt is pending, the exception is reported as a connection failure and the
        /// connection is left as is. Otherwise it is reported as a background failure and an open
        /// connection is closed.
        /// </summary>
        private void ConnectionOnBackgroundException(Exception exception)
        {
            log.Debug("ConnectionOnBackgroundException: " + (exception == null ? "" : exception.Message));
            bool wasConnecting = this.isStartingConnection;
            this.isStartingConnection = false;
            if (wasConnecting)
            {
                this.OnBtFailed("Bluetooth failed during connection", exception);
            }
            else
            {
                this.OnBtFailed("BackgroundException for Bluetooth", exception);
                if (this.connection != null && this.connection.IsOpen)
                {
                    this.connection.Close();
                }
            }
        }

        /// <summary>
        /// Clears the attempt flag even when BtFailed has no subscriber. ConnectionStateChanged is
        /// raised only when BtFailed has one, and it is queued first.
        /// </summary>
        private void OnBtFailed(string message, Exception exception)
        {
            this.isStartingConnection = false;

            if (this.BtFailed != null)
            {
                this.OnConnectionStateChanged(this, null);
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.BtFailed, message, exception);
            }
        }

        #endregion

        #region Bluetooth Scan related

        /// <summary>
        /// A scan timeout surfaces through BtFailed as a ComException carrying
        /// ComError.ScanTimeOut.
        /// </summary>
        private void BtDeviceManagerOnScanningTimedOut(object sender, EventArgs e)
        {
            this.OnBtFailed("Bluetooth scanning timed out", new ComException("Bluetooth scanning timed out", ComError.ScanTimeOut));
        }

        /// <summary>
        /// Handles any final result events: baseunits changed etc.
        /// </summary>
        private void BtDeviceManager_BaseunitsChanged(object sender, EventArgs e)
        {
            // BaseunitsChanged fires only when the names differ from the snapshot in count or
            // membership. SearchFinished fires on every call, also when zero units are found.
            bool namesChanged = false;
            log.Debug("BtDeviceManagerBaseunitsChanged " + this.btDeviceManager.BaseunitNames.Count + " First:" + (this.btDeviceManager.BaseunitNames.Count > 0 ? this.btDeviceManager.BaseunitNames.First() : "<none>"));
            if (this.lastFoundBaseUnitNames.Count != this.btDeviceManager.BaseunitNames.Count ||
                !this.btDeviceManager.BaseunitNames.All(this.lastFoundBaseUnitNames.Contains))
            {
                log.Debug("List of available Bluetooth base units is changed");
                this.lastFoundBaseUnitNames.Clear();
                if (this.btDeviceManager.BaseunitNames == null)
                {
                    return;
                }
                this.lastFoundBaseUnitNames.AddRange(this.btDeviceManager.BaseunitNames);
                namesChanged = true;
            }

            // sometimes search is finished and new device is added - so let app handle base unit changes after search is finished
            if (namesChanged)
            {
                this.OnBaseUnitsChanged();
            }

            // Base units changed - also call when 0 available baseunits are found.
            this.OnSearchFinished();
        }

        private void OnSearchFinished()
        {
            if (this.SearchFinished == null)
            {
                return;
            }
            // This is executed on the bluetooth thread (so obtaining a new event may block indefinitely).
            // Therefore, invoke each subscriber on the main thread.
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.SearchFinished);
        }

        /// <summary>
        /// Any change of the connecting state ends a pending attempt. Once connected, a missing
        /// connection, as after the by-address path, is built from the device manager's Baseunit;
        /// an existing one is announced again.
        /// </summary>
        private void BtDeviceManagerOnConnectingChanged(object sender, EventArgs e)
        {
            this.isStartingConnection = false;
            if (this.IsConnected)
            {
                if (this.connection == null)
                {
                    log.Debug("Creating new BtSdkConnection for device " +
                                    this.btDeviceManager.Baseunit.Id);
                    this.connection = new BtSdkConnection(this.btDeviceManager.Baseunit);
                    this.connection.BackgroundException += this.ConnectionOnBackgroundException;
                    this.connection.Opened += this.ConnectionOnOpened;
                }

                this.OnConnectionAvailable(this.connection);
            }

            this.OnConnectionStateChanged(sender, e);
        }
        /// <summary>
        /// Its signature matches the device manager's handlers so it can subscribe directly. Sender
        /// and arguments are ignored.
        /// </summary>
        private void OnConnectionStateChanged(object sender, EventArgs e)
        {
            if (ConnectionStateChanged != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.ConnectionStateChanged);
            }
        }

        #endregion

        #region Connection availability

        private void OnConnectionAvailable(BtSdkConnection btSdkConnection)
        {
            if (this.ConnectionAvailable == null)
            {
                return;
            }
            // This is executed on the bluetooth thread (so obtaining a new event may block indefinitely).
            // Therefore, invoke each subscriber on the main thread.
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.ConnectionAvailable, btSdkConnection);
        }


        /// <summary>
        /// Capable is read when the event arrives, not when the dispatcher later runs the
        /// subscriber.
        /// </summary>
        private void BtDeviceManager_CapabilityChanged(object sender, EventArgs e)
        {
            if (this.CapabilityChanged != null)
            {
                this.OnConnectionStateChanged(this, null);
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.CapabilityChanged, this.btDeviceManager.Capable);
            }
        }

        private void OnBaseUnitsChanged()
        {
            if (this.BaseunitsChanged == null)
            {
                return;
            }
            // This is executed on the bluetooth thread (so obtaining a new event may block indefinitely).
            // Therefore, invoke each subscriber on the main thread.
            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.BaseunitsChanged);
        }

        #endregion

        #endregion
    }
}
