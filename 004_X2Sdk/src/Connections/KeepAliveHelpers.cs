using X2Sdk.Communication.Commands;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;
using X2Sdk.Communication.Utils.Async;
using NLog;

namespace X2Sdk.Connections
{
    public delegate void KeepAliveFailedEventHandler();
}
