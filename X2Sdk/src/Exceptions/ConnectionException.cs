using System;
using X2Sdk.Interfaces;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// A connection to a base unit could not be made; Connection is null when none was created.
    /// </summary>
    public class ConnectionException : Exception
    {
        public ConnectionException(ISdkConnection connection, string message, ConnectionError error)
            : this(connection, message, error, null)
        {
        }

        public ConnectionException(ISdkConnection connection, string message, ConnectionError error, Exception innerException)
            : base(message, innerException)
        {
            Connection = connection;
            Error = error;
        }

        public ISdkConnection Connection { get; private set; }
        public ConnectionError Error { get; private set; }
    }
}
