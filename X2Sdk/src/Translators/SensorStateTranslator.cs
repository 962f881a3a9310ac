using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads the pushed /probestate/probestate.xml, one sensor per file, shaped as the samples under
    /// stubs/BaseUnit/data/probestate.
    /// </summary>
    public class SensorStateTranslator
    {
        public SensorState ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "ProbeState");
            return new SensorState
            {
                Key = XmlFile.Attribute(root, "key"),
                Name = XmlFile.Attribute(root, "name"),
                Type = XmlFile.Enum<SensorType>(root, "type"),
                Status = XmlFile.Enum<SensorStatus>(root, "status"),
            };
        }
    }
}
