/*
 * Event data for an instrument failure: the kind of failure, the exception, the connection type,
 * and whether the instrument was connected, all fixed by the constructor.
 */
using System;

namespace X2View.Domain.InstrumentCommunication
{
    public class InstrumentFailureArgs : EventArgs
    {
        public InstrumentFailureArgs(Failure failure, Exception exception, ConnectionType connectionType, bool wasConnected)
        {
            this.Failure = failure;
            this.Exception = exception;
            this.ConnectionType = connectionType;
            this.WasConnected = wasConnected;
        }

        public Failure Failure { get; private set; }
        public Exception Exception { get; private set; }
        public ConnectionType ConnectionType { get; private set; }
        public bool WasConnected{ get; private set; }
    }
}
