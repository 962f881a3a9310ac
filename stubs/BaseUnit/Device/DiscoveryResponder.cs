// Stand-in for the X2 base unit device: its answer to the LAN discovery datagram, which is the
// unit's name in UTF-8 sent back to the asker.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace X2BaseUnit
{
    public class DiscoveryResponder : IDisposable
    {
        private readonly UdpClient socket;
        private volatile bool stopped;

        public DiscoveryResponder(string name, IPEndPoint endPoint)
        {
            socket = new UdpClient(endPoint);
            var answer = Encoding.UTF8.GetBytes(name);
            new Thread(() => Answer(answer)) { Name = "DiscoveryResponder", IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stopped = true;
            socket.Close();
        }

        private void Answer(byte[] answer)
        {
            while (!stopped)
            {
                try
                {
                    var asker = new IPEndPoint(IPAddress.Any, 0);
                    socket.Receive(ref asker);
                    socket.Send(answer, answer.Length, asker);
                }
                catch (SocketException)
                {
                    // An asker that went away; or the responder was stopped.
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }
}
