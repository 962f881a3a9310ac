using System;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// The communication device (e.g. the Bluetooth radio) failed.
    /// </summary>
    public class ComException : Exception
    {
        public ComException(string message, ComError error)
            : base(message)
        {
            Error = error;
        }

        public ComError Error { get; private set; }
    }
}
