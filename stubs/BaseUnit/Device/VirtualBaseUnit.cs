// Stand-in for the X2 base unit device (the hardware the SDK talks to). It holds the unit's
// virtual files and the files it pushes to the host, and acts on writes as the unit does. The
// transports (HttpFront, and a link front for the frame protocol) only carry reads, writes and
// pushes to and from this class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace X2BaseUnit
{
    /// <summary>
    /// The virtual files of a base unit: the files of a data folder (virtual path = path under the
    /// folder), overlaid by what the host writes (kept in memory), and a queue of pushed files.
    /// </summary>
    public class VirtualBaseUnit
    {
        /// <summary>The name the unit gives to discovery, the Identity name in the sample data.</summary>
        public const string DefaultName = "X2 Base Unit – 100001";

        private const string identityFile = "/meta/BaseUnit/identity.xml";
        private const string probeStateFile = "/probestate/probestate.xml";
        private const string measurementFile = "/measurement/measurement.xml";
        private const string surveyScaleFile = "/measurement/surveyscale.xml";

        private readonly object lockObject = new object();
        private readonly Dictionary<string, byte[]> written = new Dictionary<string, byte[]>();
        private readonly Queue<KeyValuePair<string, byte[]>> pushes = new Queue<KeyValuePair<string, byte[]>>();
        private bool hostAttached;
        private int session;
        private int nextMeasurement;

        public VirtualBaseUnit(string dataFolder, string name)
        {
            DataFolder = dataFolder;
            Name = name;
        }

        public string DataFolder { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Counts the opens by a host. A front reads it when a host starts to wait for a push and
        /// hands it to <see cref="TakePush"/>, so a wait left over from an earlier host takes none
        /// of the new host's pushes.
        /// </summary>
        public int Session
        {
            get
            {
                lock (lockObject)
                {
                    return session;
                }
            }
        }

        /// <summary>
        /// Returns the file, or null when there is none. The first read of the identity file by a
        /// host opens the unit: it starts a new session, drops what the last host left unread and
        /// queues one probestate file per sensor.
        /// </summary>
        public byte[] Read(string path)
        {
            lock (lockObject)
            {
                if (path == identityFile && !hostAttached)
                {
                    hostAttached = true;
                    session++;
                    pushes.Clear();
                    foreach (var file in DataFiles("probestate"))
                    {
                        Push(probeStateFile, File.ReadAllBytes(file));
                    }
                }
                return Stored(path);
            }
        }

        /// <summary>
        /// Keeps the file and acts on it: a store queues the next sample measurement, probe
        /// settings and survey mode are pushed back (a measuring survey also pushes its scale), and
        /// a keep-alive with a negative timeout ends the host's session.
        /// </summary>
        public void Write(string path, byte[] data)
        {
            lock (lockObject)
            {
                written[path] = data;
                switch (path)
                {
                    case "/measurement/store":
                        var measurements = DataFiles("measurements");
                        Push(measurementFile, File.ReadAllBytes(measurements[nextMeasurement++ % measurements.Length]));
                        break;
                    case "/settings/probesettings.xml":
                        Push(path, data);
                        break;
                    case "/settings/surveymode.xml":
                        Push(path, data);
                        if ((string)Root(data).Attribute("state") == "Measuring")
                        {
                            Push(surveyScaleFile, Stored(surveyScaleFile));
                        }
                        break;
                    case "/keepalive.xml":
                        if (XmlConvert.ToDouble((string)Root(data).Attribute("timeout")) < 0)
                        {
                            hostAttached = false;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Takes the next pushed file of the given session, waiting up to <paramref name="wait"/>
        /// for one; false when none came.
        /// </summary>
        public bool TakePush(int session, TimeSpan wait, out string path, out byte[] data)
        {
            var end = DateTime.UtcNow + wait;
            lock (lockObject)
            {
                while (pushes.Count == 0 || session != this.session)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(lockObject, left))
                    {
                        path = null;
                        data = null;
                        return false;
                    }
                }
                var push = pushes.Dequeue();
                path = push.Key;
                data = push.Value;
                return true;
            }
        }

        /// <summary>
        /// The host has gone without a word (its link dropped or it stopped asking); the next host
        /// opens the unit anew.
        /// </summary>
        public void HostGone()
        {
            lock (lockObject)
            {
                hostAttached = false;
            }
        }

        private void Push(string path, byte[] data)
        {
            pushes.Enqueue(new KeyValuePair<string, byte[]>(path, data));
            Monitor.PulseAll(lockObject);
        }

        private byte[] Stored(string path)
        {
            byte[] data;
            if (written.TryGetValue(path, out data))
            {
                return data;
            }
            var file = Path.Combine(DataFolder, path.TrimStart('/'));
            return File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        private string[] DataFiles(string folder)
        {
            return Directory.GetFiles(Path.Combine(DataFolder, folder)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private static XElement Root(byte[] data)
        {
            return XElement.Parse(Encoding.UTF8.GetString(data));
        }
    }
}
