using System;
using System.Xml;
using System.Xml.Linq;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Writes /keepalive.xml: a KeepAlive element whose timeout attribute gives the seconds the base
    /// unit waits for the next one; a negative timeout ends the keep-alive.
    /// </summary>
    public class KeepAliveTranslator
    {
        public byte[] WriteBytes(TimeSpan timeout)
        {
            return XmlFile.Write(new XElement("KeepAlive", new XAttribute("timeout", XmlConvert.ToString(timeout.TotalSeconds))));
        }
    }
}
