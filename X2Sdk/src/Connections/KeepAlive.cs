using System;
using System.Threading;
using NLog;
using X2Sdk.Exceptions;
using X2Sdk.Interfaces;
using X2Sdk.Translators;

namespace X2Sdk.Connections
{
    /// <summary>
    ///     The <see cref="KeepAlive" /> class is used to start and stop a keep alive thread.
    /// </summary>
    public class KeepAlive
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private const string filePath = "/keepalive.xml";

        /// <summary>
        /// A XML translator for keep alive files.
        /// </summary>
        private readonly KeepAliveTranslator translator = new KeepAliveTranslator();

        /// <summary>
        ///     The connection on which to write the keep alive messages.
        /// </summary>
        public KeepAlive(ISdkConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            this.connection = connection;
        }

        /// <summary>
        ///     A value indicating whether the keep alive thread is running or not.
        /// </summary>
        [PropertyDescription("Describes if the keep alive is running.", Images.Light)]
        public bool IsRunning
        {
            // A thread exists from Start until Stop sets it back to null.
            get { return this.thread != null; }
        }

        /// <summary>
        ///     Starts the keep alive thread for the connection.
        /// </summary>
        public void Start(TimeSpan timeout)
        {
            if (this.thread != null)
            {
                throw new InvalidOperationException("Keep alive is already running.");
            }

            this.timeout = timeout;
            // The message is built once from the timeout and resent unchanged each cycle.
            this.keepAliveMessage = this.translator.WriteBytes(timeout);
            
            this.thread = new Thread(this.ThreadMain)
            {
                IsBackground = true
            };
            this.thread.Start();
            log.Info("Keep alive thread is running with a timeout of {0}.", timeout);
        }

        /// <summary>
        ///     Stops the keep alive thread.
        /// </summary>
        public void Stop()
        {
            if (this.thread == null)
            {
                throw new InvalidOperationException("Keep alive is not running.");
            }

            log.Info("Stopping keep alive thread and sending final keep alive message.");
            this.thread.Abort();
            this.thread.Join();
            this.thread = null;
            try
            {
                // After the thread is stopped, a final message with a timeout of -1 second is
                // written. A failure from it is ignored so Stop always completes: a FileException
                // over HTTP, an IOException over a USB or Bluetooth link that has gone.
                this.connection.WriteFile(filePath, this.translator.WriteBytes(TimeSpan.FromSeconds(-1)));
            }
            catch (FileException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        private readonly ISdkConnection connection;

        private Thread thread;
        private TimeSpan timeout;

        private byte[] keepAliveMessage;

        /// <summary>
        /// Worker thread of that sends the keepalive messages in x interval.
        /// </summary>
        private void ThreadMain()
        {
            while (true)
            {
                double delay;
                // The interval is a third of the timeout, after a 5-second margin for timeouts
                // above 5 seconds. For example, 20 s gives (20000 - 5000) / 3 = 5000 ms, and 3 s
                // gives 1000 ms.
                if (this.timeout.TotalSeconds > 5.0)
                {
                    delay = (this.timeout.TotalMilliseconds - 5000.0) / 3.0;
                }
                else
                {
                    delay = this.timeout.TotalMilliseconds / 3.0;
                }

                Thread.Sleep((int) delay);
                this.SendKeepAlive(this.keepAliveMessage);
            }
// ReSharper disable FunctionNeverReturns
        }
// ReSharper restore FunctionNeverReturns

        private void SendKeepAlive(byte[] message)
        {
            // Up to 5 attempts, with a 3-second pause after each FileException. After the fifth
            // failure it gives up until the next cycle. Other exceptions are not caught here.
            int retries = 0;
            while (retries < 5)
            {
                try
                {
                    retries++;
                    this.connection.WriteFile(filePath, message, null, 1000);
                }
                catch (FileException exception)
                {
                    log.Error("FileException thrown during keep alive signalling: {0}.", exception);
                    Thread.Sleep(3000);
                    continue;
                }
                break;
            }
        }
    }
}
