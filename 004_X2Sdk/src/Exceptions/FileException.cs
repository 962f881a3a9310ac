using System;

namespace X2Sdk.Exceptions
{
    /// <summary>
    /// A virtual file could not be read or written.
    /// </summary>
    public class FileException : Exception
    {
        public FileException(string message, FileError error, Exception innerException)
            : base(message, innerException)
        {
            Error = error;
        }

        public FileError Error { get; private set; }
    }
}
