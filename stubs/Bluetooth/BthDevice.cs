// Stand-in for the Bluetooth radio library (see BthDeviceManager.cs): a base unit's Bluetooth link,
// carried over a TCP connection to the stand-in base unit's link port.
namespace HidLib.Bth {
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// The name a base unit is seen under.
    /// </summary>
    public class BthDeviceInfo {
        public BthDeviceInfo(string deviceName) {
            DeviceName = deviceName;
        }

        public string DeviceName { get; private set; }
    }

    /// <summary>
    /// A base unit in range. Reports travel over TCP with the sizes of the unit's HID reports: the
    /// host writes 65-byte output reports (byte 0 the report id 0, then the data, as Hid.Write
    /// builds them) and reads 64-byte input reports (byte 0 the report id, then the data).
    /// </summary>
    public class BthDevice : ILinkDevice {
        private const short inputReportLength = 64;
        private const short outputReportLength = 65;
        private readonly object writeLock = new object();
        private TcpClient client;
        private NetworkStream stream;
        private BlockingCollection<byte[]> reports;
        private int disconnectRaised;

        internal BthDevice(string deviceName, string address) {
            Info = new BthDeviceInfo(deviceName);
            Address = address;
        }

        public BthDeviceInfo Info { get; private set; }
        public string Id { get { return Address; } }

        /// <summary>
        /// host:port of the unit's link port.
        /// </summary>
        public string Address { get; private set; }

        public ushort VendorId { get { return 0; } }
        public ushort ProductId { get { return 0; } }
        public byte[] InputReportBuffer { get; private set; }
        public short InputReportByteLength { get { return inputReportLength; } }
        public short OutputReportByteLength { get { return outputReportLength; } }
        public bool Connected { get; private set; }

        /// <summary>
        /// Raised once when a connected link ends, by either side.
        /// </summary>
        internal event Action<BthDevice> Disconnected;

        /// <summary>
        /// Opens the TCP connection; throws the SocketException of a failed connect.
        /// </summary>
        internal void Connect() {
            var separator = Address.LastIndexOf(':');
            var newClient = new TcpClient();
            newClient.Connect(Address.Substring(0, separator), int.Parse(Address.Substring(separator + 1)));
            client = newClient;
            stream = newClient.GetStream();
            reports = new BlockingCollection<byte[]>();
            disconnectRaised = 0;
            Connected = true;
            new Thread(ReadThreadMain) { Name = "BthDevice " + Address, IsBackground = true }.Start(stream);
        }

        public void Disconnect() {
            Connected = false;
            if (client != null)
                client.Close();
        }

        public bool Read(int timeout) {
            byte[] report;
            var current = reports;
            if (current == null || !current.TryTake(out report, timeout))
                return false;
            InputReportBuffer = report;
            return true;
        }

        /// <summary>
        /// Data longer than 64 bytes throws ArgumentException, as with Hid.Write.
        /// </summary>
        public bool Write(byte[] data) {
            if (!Connected)
                return false;
            var report = new byte[outputReportLength];
            if (data != null)
                data.CopyTo(report, 1);
            try {
                lock (writeLock)
                    stream.Write(report, 0, report.Length);
                return true;
            } catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
                return false;
            }
        }

        private void ReadThreadMain(object state) {
            var readStream = (NetworkStream)state;
            var queue = reports;
            try {
                while (true) {
                    var report = new byte[inputReportLength];
                    for (var read = 0; read < report.Length; ) {
                        var n = readStream.Read(report, read, report.Length - read);
                        if (n == 0)
                            throw new EndOfStreamException();
                        read += n;
                    }
                    queue.Add(report);
                }
            } catch (Exception) {
                // The link ended, closed here or by the unit.
            }
            Connected = false;
            if (Interlocked.Exchange(ref disconnectRaised, 1) == 0 && Disconnected != null)
                Disconnected(this);
        }
    }
}
