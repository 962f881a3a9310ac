namespace HidLib {
    using System;

    /// <summary>
    /// Carries the <see cref="ILinkDevice"/> that was connected or disconnected.
    /// </summary>
    public class EventArgsLinkConnectivity : EventArgs {
        public EventArgsLinkConnectivity(ILinkDevice linkDevice) {
            LinkDevice = linkDevice;
        }

        public ILinkDevice LinkDevice { get; private set; }
    }
}
