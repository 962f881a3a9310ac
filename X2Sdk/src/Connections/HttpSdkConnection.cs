using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using NLog;
using X2Sdk.Constants;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;

namespace X2Sdk.Connections
{
    /// <summary>
    ///     The <see cref="HttpSdkConnection" /> class represents a HTTP connection to a processing unit. Use this class to
    ///     configure parameters and to perform SDK operations on the connected processing unit.
    /// </summary>
    public class HttpSdkConnection : ISdkConnection
    {
        /// <summary>
        ///     Gets a value indicating whether the connection is currently open.
        /// </summary>
        /// <value>
        ///     <c>true</c> if the connection is open; otherwise, <c>false</c>.
        /// </value>
        [PropertyDescription("Answers the question whether the connection is open.", Images.Light)]
        public bool IsOpen { get; private set; }

        /// <summary>
        ///     Called when a file is sent events are received.
        /// </summary>
        public event FileReceivedEventHandler FileReceived;
        public event Action<ISdkConnection> Opened;
        public event Action<ISdkConnection> Closed;
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Gets the address of this connection.
        /// </summary>
        /// <value>
        ///     The address.
        /// </value>
        [PropertyDescription("Shows the IP address of this connection.", Images.Light)]
        public string Address
        {
            get
            {
                if (this.uri == null)
                {
                    return null;
                }
                return this.uri.ToString();
            }
        }

        #region Event Handling

        /// <summary>
        ///     Called when a background exception is thrown.
        /// </summary>
        public event Action<Exception> BackgroundException;

        #endregion

        #region Private Fields

        /// <summary>
        /// Every request gets the 5-second timeout of TimeoutWebClient. This one client serves
        /// reads, writes and the event poll. WebClient does not support concurrent operations,
        /// hence lockObject.
        /// </summary>
        private readonly WebClient client = new TimeoutWebClient();
        private readonly object lockObject = new object();
        private readonly Uri uri;
        /// <summary>
        /// A Thread can be started only once, so a second Open on the same instance fails with a
        /// ConnectionException.
        /// </summary>
        private readonly Thread asyncThread;

        /// <summary>
        /// Calls are queued with the priority-first BeginInvoke overloads, the ones Mono's WindowsBase
        /// implements.
        /// </summary>
        private Dispatcher dispatcher;

        #endregion

        #region Constructor

        /// <summary>
        ///     Initializes a new instance of the <see cref="HttpSdkConnection" /> class.
        /// </summary>
        /// <param name="uri">The URI.</param>
        public HttpSdkConnection(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            this.uri = uri;
            this.client.BaseAddress = uri.ToString();
            this.asyncThread = new Thread(this.AsyncThreadMain)
            {
                IsBackground = true
            };
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="HttpSdkConnection" /> class.
        /// </summary>
        /// <param name="address">The IP address.</param>
        public HttpSdkConnection(IPAddress address)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            // This overload always uses port 8080.
            this.uri = new Uri(string.Format("http://{0}:8080", address));
            this.client.BaseAddress = this.uri.ToString();
            this.asyncThread = new Thread(this.AsyncThreadMain)
            {
                IsBackground = true
            };
        }

        #endregion

        #region Public Methods

        /// <summary>
        ///     Opens the connection.
        /// </summary>
        public void Open(Dispatcher dispatcher)
        {
            log.Info("Attempting to connect to {0}.", this.uri);
            // All progress and event callbacks are queued to this dispatcher, so Open must come
            // before ReadFile or WriteFile is called with a progress callback.
            this.dispatcher = dispatcher;

            try
            {
                // Reading the identity file is the reachability check. Any failure, a timeout
                // included, becomes a ConnectionException before the polling thread starts.
                this.ReadFile(VirtualFilesConstants.IdentityFileName);

                // IsOpen is set first: the polling thread runs only while it is true.
                this.IsOpen = true;

                this.asyncThread.Start();
                log.Info("Connected to {0}.", this.uri);
            }
            catch (Exception exception)
            {
                var message = string.Format("Unable to connect to {0}: {1}.", this.uri, exception);
                log.Error(message);
                throw new ConnectionException(this, message, ConnectionError.Unknown);
            }
            // Placed after the try block, so Opened is queued only when opening succeeded.
            if (this.Opened != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.Opened, this);
            }
        }

        /// <summary>
        ///     Closes the connection.
        /// </summary>
        public void Close()
        {
            // Cleared first so the polling loop stops at its next check. Join waits for a pending
            // poll to end (at most the request timeout); the thread is not aborted, because an
            // abort inside a web request crashes the Mono runtime.
            this.IsOpen = false;

            log.Info("Closing connection to {0}.", this.uri);
            this.asyncThread.Join();
            if (this.Closed != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.Closed, this);
            }
        }

        /// <summary>
        ///     Writes a file to the processing unit with the specified name and data.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="fileData">The data of the file.</param>
        /// <param name="progressCallback">A method to call for progress information.</param>
        public void WriteFile(string fileName, byte[] fileData, FileProgressEventHandler progressCallback = null, long? messageTimeouts = null)
        {
            if (progressCallback != null)
            {
                // Write progress is reported only at 0 and at the full length, with nothing in
                // between.
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, 0, fileData.Length);
            }

            try
            {
                lock (this.lockObject)
                {
                    // Holding the lock makes a write wait for an event poll already in progress.
                    client.UploadData(fileName, fileData);
                }
            }
            catch (WebException exception)
            {
                var message = string.Format("An unknown error occured when writing {0}.", fileName);
                log.Error(message);
                throw new FileException(message, FileError.Unknown, exception);
            }
            log.Debug("Wrote file {0}.", fileName);
            if (progressCallback != null)
            {
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, fileData.Length, fileData.Length);
            }
        }

        /// <summary>
        ///     Reads the file from the connection.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="progressCallback">A method to call for progress information.</param>
        /// <returns>The data of the requested file.</returns>
        public byte[] ReadFile(string fileName, FileProgressEventHandler progressCallback = null)
        {
            if (progressCallback != null)
            {
                // Reads use a fixed scale of 0 to 100 because the size is not known beforehand.
                // Only WebException is translated into FileException; other exceptions propagate
                // unchanged.
                this.dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, 0, 100);
            }

            try
            {
                lock (this.lockObject)
                {
                    byte[] bytes = this.client.DownloadData(fileName);
                    log.Debug("Read file {0}.", fileName);
                    if (progressCallback != null)
                    {
                        this.dispatcher.BeginInvoke(DispatcherPriority.Normal, progressCallback, fileName, 100, 100);
                    }
                    return bytes;
                }
            }
            catch (WebException exception)
            {
                var message = string.Format("An error occured reading {0}.", fileName);
                log.Error(message);
                throw new FileException(message, FileError.Unknown, exception);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Polls "/events" under the shared lock, and an empty body means nothing arrived. A
        /// non-empty body is a file named by the Location header. On a WebException, Close is
        /// queued on the dispatcher rather than called here, because Close joins this very thread,
        /// and the loop ends, so Close is queued once.
        /// </summary>
        private void AsyncThreadMain()
        {
            while (this.IsOpen)
            {
                // Monitor is not fair: without a pause outside the lock this loop takes it again at
                // once, and a read or write can wait for many polls instead of one.
                Thread.Sleep(1);
                try
                {
                    lock (this.lockObject)
                    {
                        var fileData = this.client.DownloadData("/events");
                        if (fileData.Length == 0)
                        {
                            continue;
                        }

                        var fileName = this.client.ResponseHeaders[HttpResponseHeader.Location];
                        log.Debug("Received file {0}.", fileName);
                        if (this.FileReceived != null)
                        {
                            this.dispatcher.BeginInvoke(DispatcherPriority.Normal, this.FileReceived, fileName, fileData);
                        }
                    }
                }
                catch (WebException)
                {
                    log.Warn("Could not read from event file, closing connection to {0}.", this.uri);
                    this.dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action) this.Close);
                    break;
                }
            }
        }

        #endregion

        #region TimeoutWebClient subclass

        private class TimeoutWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var webRequest = base.GetWebRequest(address);
                // 5000 ms, applied to every request this client makes.
                webRequest.Timeout = timeout;
                return webRequest;
            }
            #region Private Constants

            private const int timeout = 5000; 
        
            #endregion
        }

        #endregion
    }
}
