/*
 * Parses one stored session's list file into a MeasurementSession. The Session root's attributes
 * give the id, the start and stop dates and the sensor. Each Measurement child gives one id, kept
 * in document order.
 */
using System.Linq;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads /sessions/{id}/list.xml, shaped as its sample under stubs/BaseUnit/data.
    /// </summary>
    public class MeasurementSessionTranslator
    {
        public MeasurementSession ReadBytes(byte[] data)
        {
            // The ids are copied with ToList, so enumerating Measurements later does not query the
            // XML again.
            var root = XmlFile.Read(data, "Session");
            return new MeasurementSession
            {
                Id = XmlFile.Attribute(root, "id"),
                StartDate = XmlFile.Date(root, "startDate"),
                StopDate = XmlFile.Date(root, "stopDate"),
                SensorKey = XmlFile.Attribute(root, "sensorKey"),
                SensorName = XmlFile.Attribute(root, "sensorName"),
                Measurements = root.Elements("Measurement").Select(e => XmlFile.Attribute(e, "id")).ToList(),
            };
        }
    }
}
