/*
 * Runs one search at a time. StartSearch sends the probe and hands the new UdpClient to a
 * background thread, which collects answers until the deadline. The client field, guarded by
 * lockObject, marks a search as running and lets CancelSearch close the socket, which ends the
 * pending Receive. Collect publishes its list only while client still holds its own socket, so a
 * cancelled search, or one replaced by a newer search, raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using NLog;
using X2Sdk.Interfaces;

namespace X2Sdk.Discovery
{
    /// <summary>
    /// Finds base units on the LAN: one UDP datagram goes to appSettings X2.Discovery.Address
    /// (default 255.255.255.255), port 30303. Each base unit answers
    /// with its name in UTF-8, from its own address. After 2 s SearchFinished is raised on the
    /// dispatcher with all that answered.
    /// </summary>
    public class HttpBaseUnitDiscovery : IBaseUnitDiscovery
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The deadline is counted from when Collect starts, not from the send.
        /// </summary>
        private const int searchMilliseconds = 2000;
        private const int port = 30303;
        private static readonly byte[] probe = Encoding.UTF8.GetBytes("X2 discovery");

        private readonly object lockObject = new object();

        /// <summary>
        /// The socket of the search in progress, null when none is.
        /// </summary>
        private UdpClient client;

        public event SearchFinishedHandler SearchFinished;

        public bool IsSearching
        {
            get
            {
                lock (lockObject)
                {
                    return client != null;
                }
            }
        }

        public Type DiscoveredBaseUnitType
        {
            get { return typeof(HttpDiscoveredBaseUnit); }
        }

        public void StartSearch(Dispatcher dispatcher)
        {
            // Read on each call and before the lock, so a malformed setting throws FormatException
            // before any socket exists.
            var address = IPAddress.Parse(ConfigurationManager.AppSettings["X2.Discovery.Address"] ?? "255.255.255.255");

            lock (lockObject)
            {
                if (client != null)
                {
                    throw new InvalidOperationException("A search is already running.");
                }
                // If Send throws, client is still null and no thread starts, so IsSearching stays
                // false.
                var search = new UdpClient { EnableBroadcast = true };
                search.Send(probe, probe.Length, new IPEndPoint(address, port));
                log.Info("Searching for base units at {0}:{1}.", address, port);

                client = search;
                // The thread gets the socket as an argument rather than reading the field, so it
                // can later compare the two to detect cancellation.
                new Thread(() => Collect(search, dispatcher)) { Name = "HttpDiscovery", IsBackground = true }.Start();
            }
        }

        public void CancelSearch()
        {
            lock (lockObject)
            {
                if (client != null)
                {
                    // Closing the socket ends the collecting thread's blocked Receive with an
                    // exception, and the cleared field tells that thread to drop its result.
                    client.Close();
                    client = null;
                }
            }
        }

        private void Collect(UdpClient search, Dispatcher dispatcher)
        {
            var found = new List<IDiscoveredBaseUnit>();
            var end = DateTime.UtcNow.AddMilliseconds(searchMilliseconds);
            try
            {
                // The remaining time is recomputed after each answer against one shared deadline;
                // an answer at 1500 ms leaves 500 ms for the next Receive.
                for (var left = end - DateTime.UtcNow; left > TimeSpan.Zero; left = end - DateTime.UtcNow)
                {
                    // At least 1 ms, since a ReceiveTimeout of 0 waits forever; a remainder of 0.4
                    // ms truncates to 0 and becomes 1.
                    search.Client.ReceiveTimeout = Math.Max(1, (int)left.TotalMilliseconds);
                    var sender = new IPEndPoint(IPAddress.Any, 0);
                    var name = Encoding.UTF8.GetString(search.Receive(ref sender));
                    // Each answer is added, so a unit that answers twice appears twice.
                    found.Add(new HttpDiscoveredBaseUnit(name, sender.Address));
                }
            }
            catch (SocketException)
            {
                // The time is up, or the search was cancelled.
            }
            catch (ObjectDisposedException)
            {
            }

            lock (lockObject)
            {
                // A cancelled search ends without a result.
                if (client != search)
                {
                    return;
                }
                client.Close();
                client = null;
            }
            log.Info("Found {0} base unit(s).", found.Count);
            if (SearchFinished != null)
            {
                // Queued on the caller's dispatcher after IsSearching has turned false; the list
                // is empty when nobody answered.
                dispatcher.BeginInvoke(DispatcherPriority.Normal, SearchFinished, new ReadOnlyCollection<IDiscoveredBaseUnit>(found));
            }
        }
    }
}
