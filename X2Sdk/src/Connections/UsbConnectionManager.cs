using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using NLog;
using System.Windows.Threading;
using HidLib;

namespace X2Sdk.Connections
{
    /// <summary>
    ///     Provides operations for discovering and managing <see cref="UsbSdkConnection" />s.
    /// </summary>
    public class UsbConnectionManager
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Gets the connection manager.
        /// </summary>
        /// <value>
        ///     The connection manager.
        /// </value>
        public static UsbConnectionManager Instance
        {
            get { return UsbConnectionManager.instance; }
        }

        /// <summary>
        /// Implements singleton
        /// </summary>
        private static readonly UsbConnectionManager instance = new UsbConnectionManager(Dispatcher.CurrentDispatcher);

        /// <summary>
        ///     Called when an available <paramref name="connection" /> is available for use.
        /// </summary>
        /// <param name="connection">
        ///     The <see cref="UsbSdkConnection.CommunicationProtocol">EA_SDK_APP</see> SDK connection whose
        ///     <see cref="UsbSdkConnection.IsOpen">IsOpen</see> property is <c>false</c>.
        /// </param>
        public event Action<UsbSdkConnection> ConnectionAvailable;

        /// <summary>
        ///     Called when an available <paramref name="connection" /> is unavailable for further use.
        /// </summary>
        /// <param name="connection">
        ///     The <see cref="UsbSdkConnection.CommunicationProtocol">EA_SDK_APP</see> SDK connection whose
        ///     <see cref="UsbSdkConnection.IsOpen">IsOpen</see> property is <c>true</c>.
        /// </param>
        public event Action<UsbSdkConnection> ConnectionUnavailable;

        /// <summary>
        ///     Gets a readonly list of the available <see cref="UsbSdkConnection" />s at this time.
        /// </summary>
        /// <value>
        ///     The available connections.
        /// </value>
        public ReadOnlyCollection<UsbSdkConnection> AvailableConnections
        {
            // Copies the values at call time, so the returned collection does not follow later
            // arrivals or removals.
            get { return new ReadOnlyCollection<UsbSdkConnection>(this.connections.Values.ToList()); }
        }

        #region Private Constants

        private const ushort vidSelvoDor = 0x24E9;
        private const ushort pidBaseUnit = 0x09CE;

        #endregion

        #region Private Fields

        /// <summary>
        /// Only devices with this vendor ID and this single product ID are reported.
        /// </summary>
        private readonly HidDeviceManager deviceManager =
            new HidDeviceManager(vidSelvoDor, new Collection<ushort> { pidBaseUnit });

        private readonly Dispatcher dispatcher;
        /// <summary>
        /// Keyed by device path, so each path has at most one connection.
        /// </summary>
        private readonly ConcurrentDictionary<string, UsbSdkConnection> connections = new ConcurrentDictionary<string, UsbSdkConnection>();

        #endregion

        #region Constructor

        /// <summary>
        /// Monitoring starts as soon as the singleton is built, before callers can subscribe.
        /// Connections added before a subscription remain visible through AvailableConnections.
        /// </summary>
        private UsbConnectionManager(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;

            this.deviceManager.DeviceConnected += this.DeviceManager_DeviceConnected;
            this.deviceManager.DeviceDisconnected += this.DeviceManager_DeviceDisconnected;
            this.deviceManager.Start();
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Non-HID devices and unknown paths are ignored. The connection is closed and removed
        /// before ConnectionUnavailable is queued.
        /// </summary>
        private void DeviceManager_DeviceDisconnected(object sender, EventArgsLinkConnectivity e)
        {
            var device = e.LinkDevice as HidDevice;
            if (device == null)
            {
                return;
            }

            log.Info("USB device with path {0} disconnected.", device.PathName);

            UsbSdkConnection connection;
            this.connections.TryGetValue(device.PathName, out connection);
            if (connection == null)
            {
                return;
            }

            log.Info("Closing USB connection to {0}.", device.PathName);

            connection.Close();
            this.connections.TryRemove(device.PathName, out connection);

            if (this.ConnectionUnavailable != null)
            {
                this.dispatcher.BeginInvoke(this.ConnectionUnavailable, connection);
            }
        }

        private void DeviceManager_DeviceConnected(object sender, EventArgsLinkConnectivity e)
        {
            var device = e.LinkDevice as HidDevice;
            if (device == null)
            {
                return;
            }

            log.Info("USB device with path {0} connected.", device.PathName);

            // A repeated arrival for a known path keeps the existing connection and does not
            // announce it again.
            if (this.connections.ContainsKey(device.PathName))
            {
                return;
            }

            // The connection is created unopened; subscribers decide when to open it.
            var connection = new UsbSdkConnection(device);
            this.connections.TryAdd(device.PathName, connection);

            if (this.ConnectionAvailable != null)
            {
                this.dispatcher.BeginInvoke(this.ConnectionAvailable, connection);
            }
        }

        #endregion
    }
}
