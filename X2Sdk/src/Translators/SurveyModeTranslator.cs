/*
 * Reads and writes the survey meter's mode file. Both directions use one SurveyMode root element
 * with trigMode and state attributes holding the enum values.
 */
using System.Xml.Linq;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads and writes /settings/surveymode.xml, shaped as its sample under stubs/BaseUnit/data.
    /// </summary>
    public class SurveyModeTranslator
    {
        public SurveyMode ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "SurveyMode");
            return new SurveyMode(XmlFile.Enum<SurveyTrigMode>(root, "trigMode"), XmlFile.Enum<SurveyState>(root, "state"));
        }

        public byte[] WriteBytes(SurveyMode mode)
        {
            // XAttribute turns each enum value into its member name, so the file holds names, not
            // numbers, for ReadBytes to parse back.
            return XmlFile.Write(new XElement("SurveyMode",
                new XAttribute("trigMode", mode.TrigMode), new XAttribute("state", mode.State)));
        }
    }
}
