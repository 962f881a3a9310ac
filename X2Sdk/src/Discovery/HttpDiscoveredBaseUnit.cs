using System.Net;
using X2Sdk.Interfaces;

namespace X2Sdk.Discovery
{
    /// <summary>
    /// A base unit that answered the <see cref="HttpBaseUnitDiscovery"/>; connect to it with
    /// <c>new HttpSdkConnection(Address)</c>.
    /// </summary>
    public class HttpDiscoveredBaseUnit : IDiscoveredBaseUnit
    {
        internal HttpDiscoveredBaseUnit(string name, IPAddress address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }

        public IPAddress Address { get; private set; }
    }
}
