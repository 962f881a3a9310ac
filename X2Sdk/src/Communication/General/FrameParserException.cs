/*
 * An exception type visible only inside its assembly, adding no members and passing message and
 * cause to Exception.
 */
using System;

namespace X2Sdk.Communication.General
{
    internal class FrameParserException : Exception
    {
        public FrameParserException() { }
        public FrameParserException(string message) : base(message) { }
        /// <summary>
        /// Keeps the underlying error as InnerException.
        /// </summary>
        public FrameParserException(string message, Exception innerException) : base(message, innerException) { }
    }
}
