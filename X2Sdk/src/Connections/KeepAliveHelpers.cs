/*
 * Declares a parameterless delegate for handlers that are notified when a keep-alive fails.
 */
using NLog;

namespace X2Sdk.Connections
{
    public delegate void KeepAliveFailedEventHandler();
}
