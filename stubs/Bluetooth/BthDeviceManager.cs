// Stand-in for the Bluetooth radio library (namespace HidLib.Bth), which drives the Windows Bluetooth
// radio and is not available here. The "radio" finds the base units listed in the appSettings key
// X2.Bluetooth.BaseUnits ("name=host:port;..."), and a link to one of them is a TCP connection to
// host:port, normally the stand-in base unit's link port on 127.0.0.1.
namespace HidLib.Bth {
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Radio control, discovery of base units and one link at a time. Discovery results and link
    /// changes are raised on background threads, as the radio's are.
    /// </summary>
    public class BthDeviceManager {
        private const string baseUnitsKey = "X2.Bluetooth.BaseUnits";
        private readonly object lockObject = new object();
        private readonly List<BthDevice> devices = new List<BthDevice>();

        public BthDeviceManager() {
            BaseunitNames = new List<string>();
        }

        public bool Active { get; private set; }
        public bool Connecting { get; private set; }
        public bool Connected { get; private set; }

        /// <summary>
        /// The stand-in radio is always there.
        /// </summary>
        public bool Capable { get { return true; } }

        /// <summary>
        /// Discovery reports all units at once, so none is ever found but not yet listed.
        /// </summary>
        public bool Scanning { get { return false; } }

        public bool ScanInProgress { get; private set; }
        public List<string> BaseunitNames { get; private set; }

        public IEnumerable<BthDevice> BaseunitDevices {
            get { lock (lockObject) return devices.ToList(); }
        }

        /// <summary>
        /// The linked unit, or null.
        /// </summary>
        public BthDevice Baseunit { get; private set; }

        public event EventHandler BaseunitsChanged;
#pragma warning disable 67 // the stand-in radio has no capability changes, scan timeouts or cancels
        public event EventHandler CapabilityChanged;
        public event EventHandler ScanningTimedOut;
        public event EventHandler ConnectionCanceled;
#pragma warning restore 67
        public event EventHandler ScanStateChanged;
        public event EventHandler ActivationChanged;
        public event EventHandler ConnectingChanged;
        public event EventHandler<EventArgsConnectFailure> ConnectionFailed;
        public event EventHandler<EventArgsLinkConnectivity> DeviceConnected;
        public event EventHandler<EventArgsLinkConnectivity> DeviceDisconnected;

        public void Start() {
            Active = true;
            Raise(ActivationChanged);
        }

        public void Stop() {
            StopDiscovery();
            var device = Baseunit;
            if (device != null)
                device.Disconnect();
            Active = false;
            Raise(ActivationChanged);
        }

        /// <summary>
        /// Lists the units of the appSettings on a background thread, then raises BaseunitsChanged.
        /// </summary>
        public void StartDiscovery() {
            ScanInProgress = true;
            Raise(ScanStateChanged);
            new Thread(() => {
                var found = new List<BthDevice>();
                var setting = ConfigurationManager.AppSettings[baseUnitsKey] ?? "";
                foreach (var entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                    var parts = entry.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                        found.Add(FindOrCreate(parts[0].Trim(), parts[1].Trim()));
                }
                lock (lockObject) {
                    devices.Clear();
                    devices.AddRange(found);
                    BaseunitNames = found.Select(d => d.Info.DeviceName).ToList();
                }
                ScanInProgress = false;
                Raise(ScanStateChanged);
                Raise(BaseunitsChanged);
            }) { IsBackground = true }.Start();
        }

        public void StopDiscovery() {
            if (!ScanInProgress)
                return;
            ScanInProgress = false;
            Raise(ScanStateChanged);
        }

        /// <summary>
        /// Returns the host:port of a found unit, or null.
        /// </summary>
        public string GetMacAddr(string deviceName) {
            var device = BaseunitDevices.FirstOrDefault(d => d.Info.DeviceName == deviceName);
            return device == null ? null : device.Address;
        }

        /// <summary>
        /// Connects on a background thread: ConnectingChanged, then DeviceConnected and
        /// ConnectingChanged, or ConnectionFailed with the SocketException.
        /// </summary>
        public void ConnectAddr(string mac) {
            var device = BaseunitDevices.FirstOrDefault(d => d.Address == mac) ?? new BthDevice(mac, mac);
            Connecting = true;
            Raise(ConnectingChanged);
            new Thread(() => {
                try {
                    device.Connect();
                } catch (Exception ex) {
                    Connecting = false;
                    Raise(ConnectionFailed, new EventArgsConnectFailure(ex));
                    Raise(ConnectingChanged);
                    return;
                }
                device.Disconnected += DeviceOnDisconnected;
                Baseunit = device;
                Connected = true;
                Connecting = false;
                Raise(DeviceConnected, new EventArgsLinkConnectivity(device));
                Raise(ConnectingChanged);
            }) { IsBackground = true }.Start();
        }

        private BthDevice FindOrCreate(string name, string address) {
            lock (lockObject)
                return devices.FirstOrDefault(d => d.Info.DeviceName == name && d.Address == address) ?? new BthDevice(name, address);
        }

        private void DeviceOnDisconnected(BthDevice device) {
            device.Disconnected -= DeviceOnDisconnected;
            if (Baseunit == device) {
                Baseunit = null;
                Connected = false;
            }
            Raise(DeviceDisconnected, new EventArgsLinkConnectivity(device));
        }

        private void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs {
            if (handler != null)
                handler(this, e);
        }

        private void Raise(EventHandler handler) {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
