// Stand-in for the X2 base unit device: X2BaseUnit.exe [data folder] [name] serves the data
// folder (default stubs/BaseUnit/data) on http://127.0.0.1:8080/ and over the link frames on TCP
// 127.0.0.1:9001, and answers discovery on UDP 127.0.0.1:30303 until stdin closes.
using System;
using System.Net;

namespace X2BaseUnit
{
    public static class Program
    {
        public const int HttpPort = 8080;
        public const int DiscoveryPort = 30303;

        public static void Main(string[] args)
        {
            var unit = new VirtualBaseUnit(args.Length > 0 ? args[0] : "stubs/BaseUnit/data",
                                           args.Length > 1 ? args[1] : VirtualBaseUnit.DefaultName);
            using (new HttpFront(unit, HttpPort))
            using (new LinkFront(unit, LinkFront.DefaultPort))
            using (new DiscoveryResponder(unit.Name, new IPEndPoint(IPAddress.Loopback, DiscoveryPort)))
            {
                Console.WriteLine("{0}: serving {1} on http://127.0.0.1:{2}/ and tcp 127.0.0.1:{3}, discovery on udp 127.0.0.1:{4}. Close stdin to stop.",
                                  unit.Name, unit.DataFolder, HttpPort, LinkFront.DefaultPort, DiscoveryPort);
                Console.In.ReadToEnd();
            }
        }
    }
}
