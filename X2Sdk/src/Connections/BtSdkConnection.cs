using HidLib.Bth;

namespace X2Sdk.Connections
{
    /// <summary>
    ///     The <see cref="BtSdkConnection" /> class represents a Bluetooth connection to a processing unit. Use this class to
    ///     configure parameters and to perform SDK operations on the connected processing unit.
    /// </summary>
    public class BtSdkConnection : UsbSdkConnection
    {
        /// <summary>
        /// Adds nothing to UsbSdkConnection; only the SDK can create one, from a Bluetooth device.
        /// </summary>
        internal BtSdkConnection(BthDevice device)
            : base(device)
        {
        }
    }
}
