// Stand-in for the X2 base unit device: its link interface, the one a unit offers over USB HID or
// Bluetooth, here on a TCP port (default 9001) that the Bluetooth stand-in (stubs/Bluetooth)
// connects to. It speaks the frames written down in X2Sdk's KirbyFrameParser and carries the reads,
// writes and pushes of VirtualBaseUnit, as HttpFront does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace X2BaseUnit
{
    /// <summary>
    /// Serves each TCP connection as one host link. Reports: the host writes 65 bytes (report id,
    /// then the frame), the unit writes 64 (report id, then the frame). Frame: command id (2 bytes),
    /// type (0 command, 1 response, 2 event), error code, payload length (2 bytes), payload; all
    /// values little-endian.
    /// </summary>
    public class LinkFront : IDisposable
    {
        public const int DefaultPort = 9001;

        private const int hostReportLength = 65;
        private const int unitReportLength = 64;
        private const int headerLength = 6;
        private const int maxPayload = unitReportLength - 1 - headerLength;
        private static readonly TimeSpan pushWait = TimeSpan.FromMilliseconds(100);

        private const byte typeCommand = 0, typeResponse = 1, typeEvent = 2;
        private const byte noError = 0, cmdDoesNotExist = 2, busy = 3, fileDoesNotExist = 4, fileWriteError = 6;

        private const ushort getVersion = 0x0201, readFile = 0x0202, startOfFile = 0x0203, fileData = 0x0204,
            endOfFile = 0x0205, openWrite = 0x0206, writeNext = 0x0207, closeFile = 0x0208, hostReady = 0x0209,
            asyncStartOfFile = 0x020B, asyncFileData = 0x020C, asyncEndOfFile = 0x020D, setAck = 0x021A;

        private readonly VirtualBaseUnit unit;
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        /// <summary>Serves the unit on 127.0.0.1:port.</summary>
        public LinkFront(VirtualBaseUnit unit, int port)
        {
            this.unit = unit;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { Name = "LinkFront", IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(() => Serve(new Link(client))) { Name = "LinkFront host", IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Answers the host's commands until the link ends; the host is then gone for the unit.
        /// </summary>
        private void Serve(Link link)
        {
            try
            {
                var stream = link.Client.GetStream();
                var report = new byte[hostReportLength];
                while (true)
                {
                    for (var read = 0; read < report.Length; )
                    {
                        var n = stream.Read(report, read, report.Length - read);
                        if (n == 0)
                        {
                            return;
                        }
                        read += n;
                    }
                    var length = report[5] | report[6] << 8;
                    if (report[3] != typeCommand || length > hostReportLength - 1 - headerLength)
                    {
                        continue;
                    }
                    var payload = new byte[length];
                    Array.Copy(report, 1 + headerLength, payload, 0, length);
                    Handle(link, (ushort)(report[1] | report[2] << 8), payload);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Link: {0}", e.Message);
            }
            finally
            {
                link.Closed = true;
                link.Client.Close();
                lock (clients)
                {
                    clients.Remove(link.Client);
                }
                unit.HostGone();
            }
        }

        private void Handle(Link link, ushort commandId, byte[] payload)
        {
            switch (commandId)
            {
                case getVersion:
                    link.Send(commandId, typeResponse, noError, UInt32Bytes(0));
                    break;
                case setAck:
                    link.Send(commandId, typeResponse, noError, new byte[0]);
                    break;
                case hostReady:
                    new Thread(() => PushLoop(link)) { Name = "LinkFront push", IsBackground = true }.Start();
                    break;
                case readFile:
                    var data = unit.Read(Encoding.UTF8.GetString(payload));
                    if (data == null)
                    {
                        link.Send(commandId, typeResponse, fileDoesNotExist, new byte[0]);
                        break;
                    }
                    lock (link.FileLock)
                    {
                        link.Send(commandId, typeResponse, noError, new byte[0]);
                        link.Send(startOfFile, typeEvent, noError, UInt32Bytes((uint)data.Length));
                        SendChunks(link, fileData, data);
                        link.Send(endOfFile, typeEvent, noError, UInt32Bytes(Crc32(data)));
                    }
                    break;
                case openWrite:
                    // One write at a time: a second OpenWrite before CloseFile finds the unit busy.
                    if (link.WriteName != null || payload.Length < 4)
                    {
                        link.Send(commandId, typeResponse, busy, new byte[0]);
                        break;
                    }
                    link.WriteName = Encoding.UTF8.GetString(payload, 0, payload.Length - 4);
                    link.WriteLength = GetUInt32(payload, payload.Length - 4);
                    link.WriteData = new MemoryStream();
                    link.Send(commandId, typeResponse, noError, new byte[0]);
                    break;
                case writeNext:
                    if (link.WriteData != null)
                    {
                        link.WriteData.Write(payload, 0, payload.Length);
                    }
                    break;
                case closeFile:
                    link.Send(commandId, typeResponse, CloseFile(link, GetUInt32(payload, 0)), new byte[0]);
                    break;
                default:
                    link.Send(commandId, typeResponse, cmdDoesNotExist, new byte[0]);
                    break;
            }
        }

        /// <summary>
        /// Ends the open write: the file reaches the unit only when its length and CRC match.
        /// </summary>
        private byte CloseFile(Link link, uint crc)
        {
            var name = link.WriteName;
            var stream = link.WriteData;
            link.WriteName = null;
            link.WriteData = null;
            if (name == null)
            {
                return fileWriteError;
            }
            var data = stream.ToArray();
            if (data.Length != link.WriteLength || crc != Crc32(data))
            {
                return fileWriteError;
            }
            try
            {
                unit.Write(name, data);
                return noError;
            }
            catch (Exception)
            {
                return fileWriteError;
            }
        }

        /// <summary>
        /// After HostReady, sends the unit's pushed files as AsyncStartOfFile (name and length),
        /// AsyncFileData and AsyncEndOfFile (CRC) until the link ends.
        /// </summary>
        private void PushLoop(Link link)
        {
            try
            {
                while (!link.Closed)
                {
                    string path;
                    byte[] data;
                    if (!unit.TakePush(unit.Session, pushWait, out path, out data))
                    {
                        continue;
                    }
                    var name = Encoding.UTF8.GetBytes(path);
                    var start = new byte[name.Length + 4];
                    name.CopyTo(start, 0);
                    UInt32Bytes((uint)data.Length).CopyTo(start, name.Length);
                    lock (link.FileLock)
                    {
                        link.Send(asyncStartOfFile, typeEvent, noError, start);
                        SendChunks(link, asyncFileData, data);
                        link.Send(asyncEndOfFile, typeEvent, noError, UInt32Bytes(Crc32(data)));
                    }
                }
            }
            catch (Exception)
            {
                // The link ended while sending.
            }
        }

        private static void SendChunks(Link link, ushort commandId, byte[] data)
        {
            for (var offset = 0; offset < data.Length; offset += maxPayload)
            {
                var chunk = new byte[Math.Min(maxPayload, data.Length - offset)];
                Array.Copy(data, offset, chunk, 0, chunk.Length);
                link.Send(commandId, typeEvent, noError, chunk);
            }
        }

        private static byte[] UInt32Bytes(uint value)
        {
            return new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        private static uint GetUInt32(byte[] bytes, int offset)
        {
            return (uint)(bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16 | bytes[offset + 3] << 24);
        }

        /// <summary>
        /// The unit's CRC-32 (reflected, polynomial 0x04C11DB7, start and final XOR 0xFFFFFFFF).
        /// </summary>
        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// One host's link and its open write.
        /// </summary>
        private class Link
        {
            private readonly object sendLock = new object();

            public Link(TcpClient client)
            {
                Client = client;
            }

            public TcpClient Client { get; private set; }

            public volatile bool Closed;

            /// <summary>Keeps the frames of one file together.</summary>
            public readonly object FileLock = new object();

            public string WriteName;
            public uint WriteLength;
            public MemoryStream WriteData;

            public void Send(ushort commandId, byte type, byte errorCode, byte[] payload)
            {
                var report = new byte[unitReportLength];
                report[1] = (byte)commandId;
                report[2] = (byte)(commandId >> 8);
                report[3] = type;
                report[4] = errorCode;
                report[5] = (byte)payload.Length;
                report[6] = (byte)(payload.Length >> 8);
                payload.CopyTo(report, 1 + headerLength);
                lock (sendLock)
                {
                    Client.GetStream().Write(report, 0, report.Length);
                }
            }
        }
    }
}
