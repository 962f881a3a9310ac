using System;
using System.IO;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// A virtual file could not be read or written. An IOException, as a failed read or write on
    /// the USB and Bluetooth links is, so the callers' IOException handlers take it too.
    /// </summary>
    public class FileException : IOException
    {
        public FileException(string message, FileError error, Exception innerException)
            : base(message, innerException)
        {
            Error = error;
        }

        public FileError Error { get; private set; }
    }
}
