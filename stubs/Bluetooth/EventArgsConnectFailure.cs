// Stand-in for the Bluetooth radio library (see BthDeviceManager.cs): why a connection attempt failed.
namespace HidLib.Bth {
    using System;

    /// <summary>
    /// Carries the failure of a connection attempt; over the stand-in link it is the SocketException
    /// (a Win32Exception) of the TCP connect.
    /// </summary>
    public class EventArgsConnectFailure : EventArgs {
        public EventArgsConnectFailure(Exception exception) {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
