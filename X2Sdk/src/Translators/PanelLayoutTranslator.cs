/*
 * Parses a sensor's layout file into a PanelLayout. ColumnsPerRow and FontScale come from root
 * attributes parsed in the invariant XML number format. The text of each Key child is taken in
 * document order, which is the display order.
 */
using System.Linq;
using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads /layouts/{sensor key}/All.xml, shaped as the samples under stubs/BaseUnit/data/layouts.
    /// </summary>
    public class PanelLayoutTranslator
    {
        public PanelLayout ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "PanelLayout");
            // Keys keep duplicates and empty texts exactly as they appear.
            return new PanelLayout
            {
                Name = XmlFile.Attribute(root, "name"),
                SensorKey = XmlFile.Attribute(root, "sensorKey"),
                ColumnsPerRow = XmlConvert.ToInt32(XmlFile.Attribute(root, "columnsPerRow")),
                FontScale = XmlConvert.ToSingle(XmlFile.Attribute(root, "fontScale")),
                Keys = root.Elements("Key").Select(e => e.Value).ToList(),
            };
        }
    }
}
