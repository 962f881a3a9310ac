/*
 * Exercises the SDK's framed link, the path used for USB and Bluetooth. BthDeviceManager connects
 * to the link front on loopback, and file transfers run through UsbSdkConnection. NoisyLink sits
 * between the connection and the real link device and passes reports through. When told, it flips
 * one payload byte of the next frame with a given command id, which is how the error tests provoke
 * a refused write and a CRC failure. Connect and WithConnection open a link and a connection and
 * close it afterwards. The last tests cover the CRC-32 calculator and HidDeviceManager's handling
 * of a device-removal message.
 */
namespace X2View.Tests {
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using HidLib;
    using HidLib.Bth;
    using X2BaseUnit;
    using X2Sdk.Communication.Commands;
    using X2Sdk.Communication.Files;
    using X2Sdk.Communication.Hid;
    using X2Sdk.Communication.Utils;
    using X2Sdk.Connections;
    using X2Sdk.Devices;
    using X2Sdk.Exceptions;
    using Xunit;

    /// <summary>The SDK's USB/Bluetooth link (frames over the Bluetooth stand-in) against the stand-in base unit's link front.</summary>
    [Collection(StandInBaseUnitCollection.Name)]
    public class LinkTests {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(10);
        private readonly StandInBaseUnitFixture fixture;

        public LinkTests(StandInBaseUnitFixture fixture) {
            this.fixture = fixture;
        }

        [Fact]
        public void WriteFile_OverSeveralFrames_ReadsBackTheSame() {
            // 1000 bytes in a varied pattern (i*7 wraps modulo 256), so a reordered or dropped
            // frame would change the data read back.
            var data = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
            var written = new ManualResetEvent(false);

            WithConnection(null, connection => {
                // The progress callback gets the path, bytes sent and total; only the final call,
                // with both equal to 1000, sets the event.
                connection.WriteFile("/link/test.bin", data, (name, current, max) => {
                    if (name == "/link/test.bin" && current == data.Length && max == data.Length) written.Set();
                });
                Assert.Equal(data, connection.ReadFile("/link/test.bin"));
            });
            // Checked after the connection closes, with a bounded wait, so a missing final
            // progress call fails instead of hanging.
            Assert.True(written.WaitOne(wait));
        }

        [Fact]
        public void FailedTransfers_EndInTheUnitsErrorOrACrcError() {
            var noise = new NoisyLink();
            WithConnection(noise, connection => {
                // A read of a missing file surfaces as an IOException whose inner exception
                // carries the unit's FileDoesNotExist code.
                var missing = Assert.Throws<IOException>(() => connection.ReadFile("/no/such.xml"));
                Assert.Equal((byte)BuErrorCodes.FileDoesNotExist, ((KirbyResponseErrorException)missing.InnerException).KirbyResponseMessage.ErrorCode);

                // The unit refuses a write whose CRC does not match; that error reaches the caller unwrapped.
                noise.Corrupt = BuCommandIds.WriteNext;
                var written = Assert.Throws<KirbyResponseErrorException>(() => connection.WriteFile("/link/noisy.txt", Encoding.UTF8.GetBytes("a file of some length")));
                Assert.Equal((byte)BuErrorCodes.FileWriteError, written.KirbyResponseMessage.ErrorCode);

                // Corrupt clears after one hit, so this sets it again, now for the unit's FileData
                // reply. The SDK's CRC check catches the flipped byte, and the ReadFileException
                // is wrapped in an IOException.
                noise.Corrupt = BuCommandIds.FileData;
                var read = Assert.Throws<IOException>(() => connection.ReadFile("/meta/BaseUnit/identity.xml"));
                Assert.Equal(FileError.CrcError, ((ReadFileException)read.InnerException).Error);
            });
        }

        [Fact]
        public void BaseUnit_KeepsItsSensorSnapshot_AndHearsTheUnitAfterAReopen() {
            // With no Corrupt set, NoisyLink only passes reports on. It is used here so the device
            // underneath can be swapped while the connection keeps the same link object.
            var link = new NoisyLink { Device = Connect() };
            var connection = new UsbSdkConnection(link);
            var baseUnit = new BaseUnit(connection);
            // A reference taken before opening. It stays empty after sensors arrive, so Sensors
            // hands out a new collection instead of filling the old one.
            var atStart = baseUnit.Sensors;
            // AutoResetEvents clear on each successful wait, so the waits after the reopen need
            // fresh signals from the reopened connection.
            var initialized = new AutoResetEvent(false);
            var measured = new AutoResetEvent(false);
            baseUnit.Initialized += () => initialized.Set();
            baseUnit.MeasurementReceived += m => measured.Set();
            connection.Open(fixture.Dispatcher);
            try {
                Assert.True(initialized.WaitOne(wait));
                // Writing an empty file to /measurement/store is expected to make the unit send a
                // measurement, which raises MeasurementReceived.
                connection.WriteFile("/measurement/store", new byte[0]);
                Assert.True(measured.WaitOne(wait));
                Assert.NotEmpty(baseUnit.Sensors);
                Assert.Empty(atStart);

                // The same connection is closed and opened again, over a new link.
                connection.Close();
                // A fresh Bluetooth link replaces the closed one behind the same wrapper.
                link.Device = Connect();
                connection.Open(fixture.Dispatcher);
                Assert.True(initialized.WaitOne(wait));
                connection.WriteFile("/measurement/store", new byte[0]);
                Assert.True(measured.WaitOne(wait));
            } finally {
                baseUnit.Disconnect();
            }
        }

        [Fact]
        public void Crc32_IsTheCommonCrc_AndAgreesInParts() {
            // 123456789 is the usual CRC check input, and 0xCBF43926 is the well-known CRC-32
            // check value for it.
            var data = Encoding.ASCII.GetBytes("123456789");
            var calculator = new CrcCalculator.Crc32Calculator();
            // Feeding 4 bytes and then 5 must give the whole-buffer result, so the calculator
            // carries its state between UpdateCrc calls.
            calculator.UpdateCrc(data.Take(4).ToArray());
            calculator.UpdateCrc(data.Skip(4).ToArray());

            Assert.Equal(0xCBF43926u, CrcCalculator.CalculateCrc32(data));
            Assert.Equal(0xCBF43926u, calculator.GetCrc());
        }

        [Fact]
        public void UsbUnplugNotice_WithThePathInOtherLetterCase_RemovesTheDevice() {
            // The vendor and product ids match the VID and PID in the device path below.
            var manager = new HidDeviceManager(IntPtr.Zero, 0x24E9, new ushort[] { 0x09CE });
            var device = new NoisyLink();
            ILinkDevice removed = null;
            manager.DeviceDisconnected += (sender, e) => removed = e.LinkDevice;
            // Registered under the lower-case path; the notice carries the same path in upper
            // case, so the lookup must ignore case.
            manager.ConnectedDevices.Add(@"\\?\hid#vid_24e9&pid_09ce#7&1a2b3c4d&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}", device);

            // A DEV_BROADCAST_DEVICEINTERFACE as Windows sends it on removal: size, type 5, then the name at byte 28.
            var name = Encoding.Unicode.GetBytes(@"\\?\HID#VID_24E9&PID_09CE#7&1A2B3C4D&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}" + "\0");
            var notice = Marshal.AllocHGlobal(28 + name.Length);
            try {
                // The first field holds the size of the whole structure, header plus name.
                Marshal.WriteInt32(notice, 28 + name.Length);
                Marshal.WriteInt32(notice, 4, 5);
                Marshal.Copy(name, 0, notice + 28, name.Length);
                // The notice pointer goes in as the message's LParam, and the message is handed
                // straight to the manager's handler.
                var message = System.Windows.Forms.Message.Create(IntPtr.Zero, 0x0219, new IntPtr(0x8004), notice);
                manager.OnWndProcMessage(ref message);
            } finally {
                // The memory is freed once the handler returns, so the manager must read the name
                // during OnWndProcMessage.
                Marshal.FreeHGlobal(notice);
            }
            Assert.Same(device, removed);
            // The removal both raises DeviceDisconnected with the registered device and takes its
            // entry out.
            Assert.Empty(manager.ConnectedDevices);
        }

        /// <summary>A Bluetooth link to the link front.</summary>
        private static ILinkDevice Connect() {
            // ConnectAddr is given the loopback host and the link front's port.
            var radio = new BthDeviceManager();
            var connected = new ManualResetEvent(false);
            radio.DeviceConnected += (sender, e) => connected.Set();
            radio.ConnectAddr("127.0.0.1:" + LinkFront.DefaultPort);
            Assert.True(connected.WaitOne(wait));
            // Baseunit is the link device the manager holds once DeviceConnected has fired.
            return radio.Baseunit;
        }

        /// <summary>Opens a connection over a Bluetooth link to the link front, optionally through a wrapper.</summary>
        private void WithConnection(NoisyLink noise, Action<UsbSdkConnection> use) {
            var device = Connect();
            // With a wrapper given, the connection talks to the wrapper, and the wrapper talks to
            // the real device.
            if (noise != null) {
                noise.Device = device;
                device = noise;
            }
            var connection = new UsbSdkConnection(device);
            connection.Open(fixture.Dispatcher);
            try {
                use(connection);
            } finally {
                // Closed in finally so that a failed assert does not leave the link open for the
                // next test.
                connection.Close();
            }
        }

        /// <summary>Changes one payload byte of the next frame with the given command id, either way; with none given it passes the reports on.</summary>
        private class NoisyLink : ILinkDevice {
            /// <summary>
            /// The wrapped link device; it is set before use and may be replaced between a close
            /// and a reopen.
            /// </summary>
            public ILinkDevice Device;
            /// <summary>
            /// Command id whose next frame gets spoiled; null means every report passes unchanged.
            /// </summary>
            public BuCommandIds? Corrupt;

            public ushort VendorId { get { return Device.VendorId; } }
            public ushort ProductId { get { return Device.ProductId; } }
            public byte[] InputReportBuffer { get; private set; }
            public short InputReportByteLength { get { return Device.InputReportByteLength; } }
            public short OutputReportByteLength { get { return Device.OutputReportByteLength; } }
            public bool Connected { get { return Device.Connected; } }
            public string Address { get { return Device.Address; } }

            public void Disconnect() {
                Device?.Disconnect();
            }

            public bool Read(int timeout) {
                var read = Device.Read(timeout);
                // The device's buffer is cloned so the flip never touches it. Input reports carry
                // one byte ahead of the frame, so their frame starts at index 1; after a failed
                // read the buffer is null.
                InputReportBuffer = read ? Spoil((byte[])Device.InputReportBuffer.Clone(), 1) : null;
                return read;
            }

            public bool Write(byte[] data) {
                // The caller's array is cloned before spoiling, and outgoing data has the frame at
                // index 0.
                return Device.Write(Spoil((byte[])data.Clone(), 0));
            }

            private byte[] Spoil(byte[] report, int frameStart) {
                // The command id is read as a little-endian 16-bit value from the frame's first
                // two bytes; bytes 0x34 and 0x12 would give 0x1234.
                if (Corrupt.HasValue && (ushort)Corrupt.Value == (report[frameStart] | report[frameStart + 1] << 8)) {
                    // Cleared first, so only one frame is spoiled per setting.
                    Corrupt = null;
                    // XOR with 0xFF flips every bit of the first payload byte after the header.
                    report[frameStart + KirbyFrameParser.HeaderBytes] ^= 0xFF;
                }
                return report;
            }
        }
    }
}
