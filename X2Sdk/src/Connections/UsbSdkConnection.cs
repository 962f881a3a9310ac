using System;
using System.Windows.Threading;
using HidLib;
using NLog;
using X2Sdk.Communication;
using X2Sdk.Communication.Commands;
using X2Sdk.Communication.Files;
using X2Sdk.Communication.General;
using X2Sdk.Communication.Hid;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;

namespace X2Sdk.Connections
{
    /// <summary>
    ///     The <see cref="UsbSdkConnection" /> class represents a connection to a processing unit over a link device (USB
    ///     HID, or Bluetooth through <see cref="BtSdkConnection" />), speaking the frame protocol of the transport.
    /// </summary>
    public class UsbSdkConnection : ISdkConnection
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private readonly ILinkDevice linkDevice;
        private Dispatcher dispatcher;
        private MessageSocket messageSocket;
        private BuCommands buCommands;

        internal UsbSdkConnection(ILinkDevice linkDevice)
        {
            if (linkDevice == null)
            {
                throw new ArgumentNullException("linkDevice");
            }

            this.linkDevice = linkDevice;
        }

        /// <summary>
        ///     Gets a value indicating whether the connection is currently open.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        ///     Gets the address of the link device.
        /// </summary>
        public string Address
        {
            get { return this.linkDevice.Address; }
        }

        public event FileReceivedEventHandler FileReceived;
        public event Action<Exception> BackgroundException;
        public event Action<ISdkConnection> Opened;
        public event Action<ISdkConnection> Closed;

        /// <summary>
        ///     Opens the connection: builds the message stack on the link, checks the protocol version, sets the ACK
        ///     interval and tells the unit that the host is ready.
        /// </summary>
        public void Open(Dispatcher dispatcher)
        {
            if (this.IsOpen)
            {
                throw new ConnectionException(this, "The connection to " + this.Address + " is already open.", ConnectionError.AlreadyConnected);
            }

            log.Info("Attempting to connect to {0}.", this.Address);
            this.dispatcher = dispatcher;
            try
            {
                this.messageSocket = new MessageSocket(this.linkDevice);
                var commandQueue = new CommandQueue(this.messageSocket);
                var buEventHandler = new BuEventHandler(commandQueue);
                this.buCommands = new BuCommands(commandQueue, buEventHandler, dispatcher);
                buEventHandler.AsyncFileReceived += this.BuEventHandlerAsyncFileReceived;
                this.messageSocket.SocketException += this.MessageSocketSocketException;
                this.messageSocket.Start();

                var version = this.buCommands.GetVersion().ProtocolVersion;
                if (version != BuConstants.ProtocolVersion && version != BuConstants.ProtocolVersionWhenNotImplemented)
                {
                    throw new NotSupportedException("Unsupported protocol version " + version + ".");
                }

                this.buCommands.SetAck(new SetAckParameters(BuConstants.AckInterval));
                this.buCommands.HostReady();
            }
            catch (Exception exception)
            {
                var message = string.Format("Unable to connect to {0}: {1}", this.Address, exception.Message);
                log.Error(message);
                this.TearDown();
                throw new ConnectionException(this, message, ConnectionError.Unknown, exception);
            }

            this.IsOpen = true;
            log.Info("Connected to {0}.", this.Address);
            if (this.Opened != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.Opened, this);
            }
        }

        /// <summary>
        ///     Closes the connection and its link. Does nothing when the connection was never opened.
        /// </summary>
        public void Close()
        {
            if (this.messageSocket == null)
            {
                return;
            }

            this.IsOpen = false;
            log.Info("Closing connection to {0}.", this.Address);
            this.TearDown();
            if (this.Closed != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.Closed, this);
            }
        }

        /// <summary>
        ///     Writes a file to the processing unit; a failure throws the IOException of the command set.
        /// </summary>
        public void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler progressCallback = null, long? messageTimeouts = null)
        {
            this.buCommands.WriteFile(fileName, fileData, AdaptProgress(fileName, progressCallback), null, messageTimeouts);
        }

        /// <summary>
        ///     Reads a file from the processing unit; a failure throws the IOException of the command set.
        /// </summary>
        public byte[] ReadFile(string fileName, FileProgressEventHandler progressCallback = null)
        {
            return this.buCommands.ReadFile(fileName, AdaptProgress(fileName, progressCallback));
        }

        private static Action<ProgressEventArgs> AdaptProgress(string fileName, FileProgressEventHandler progressCallback)
        {
            if (progressCallback == null)
            {
                return null;
            }

            return e => progressCallback(fileName, e.Current, e.Total);
        }

        private void TearDown()
        {
            var socket = this.messageSocket;
            this.messageSocket = null;
            if (socket != null)
            {
                socket.SocketException -= this.MessageSocketSocketException;
                socket.Disconnect();
            }
        }

        private void BuEventHandlerAsyncFileReceived(object sender, FileReceivedEventArgs e)
        {
            log.Debug("Received file {0}.", e.FileName);
            if (this.FileReceived != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.FileReceived, e.FileName, e.FileData);
            }
        }

        private void MessageSocketSocketException(object sender, SocketExceptionEventArgs e)
        {
            log.Warn("Link error on {0}: {1}", this.Address, e.Exception.Message);
            if (this.BackgroundException != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.BackgroundException, e.Exception);
            }
        }
    }
}
