/*
 * Exposes a HID device to the rest of the library as an ILinkDevice by forwarding each member to a
 * private Hid instance. It adds the device path, which also serves as Address, and a hierarchy ID
 * supplied by the caller.
 */
namespace HidLib {
    using System.Collections.Generic;

    public class HidDevice : ILinkDevice {
        private readonly Hid hid;

        public ushort VendorId { get { return hid.VendorId; } }
        public ushort ProductId { get { return hid.ProductId; } }
        public byte[] InputReportBuffer { get { return hid.InputReportBuffer; } }
        public short InputReportByteLength { get { return hid.InputReportByteLength; } }
        public short OutputReportByteLength { get { return hid.OutputReportByteLength; } }
        public bool Connected { get { return hid.Connected; } }
        public string PathName { get; private set; }
        public string HidHierarchyId { get; private set; }

        internal HidDevice(string devicePathName, ushort vid, IEnumerable<ushort> pids, CommunicationProtocolMode protocolMode, string hidHierarchyId) {
            HidHierarchyId = hidHierarchyId;
            // Hid throws only on an empty path, a zero vid or null pids; any other open failure
            // still yields a device whose Connected is false.
            hid = new Hid(devicePathName, vid, pids, protocolMode);
            PathName = devicePathName;
        }

        public void Disconnect() {
            hid.Disconnect();
        }

        public string Address { get { return PathName; } }

        public bool Read(int timeout) {
            return hid.Read(timeout);
        }

        public bool Write(byte[] data) {
            return hid.Write(data);
        }
    }
}
