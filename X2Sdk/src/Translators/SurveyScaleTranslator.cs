using System.Xml;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads the pushed /measurement/surveyscale.xml:
    /// a SurveyScale element with the attributes peak, level and saturated.
    /// </summary>
    public class SurveyScaleTranslator
    {
        public SurveyScale ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "SurveyScale");
            return new SurveyScale
            {
                Peak = XmlConvert.ToSingle(XmlFile.Attribute(root, "peak")),
                Level = XmlConvert.ToSingle(XmlFile.Attribute(root, "level")),
                Saturated = XmlConvert.ToBoolean(XmlFile.Attribute(root, "saturated")),
            };
        }
    }
}
