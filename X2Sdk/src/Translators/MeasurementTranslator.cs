/*
 * Turns one measurement XML file into a Measurement graph. ReadBytes reads the root's attributes
 * and hands each part to a helper: ReadItem for each Items/Item, ReadError for the root and for
 * each item, ReadValue for scaled and unscaled values, and ReadMetadata for the two metadata
 * trees. Numbers are parsed with XmlConvert, which uses the invariant XML format, so "0.5" parses
 * and "0,5" fails.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads a measurement file (pushed /measurement/measurement.xml, stored /sessions/{s}/{m}.xml),
    /// shaped as the samples under stubs/BaseUnit/data/measurements. The errors, the waveform, the
    /// Value of a scaled or unscaled value and the BaseUnitContext may be absent.
    /// </summary>
    public class MeasurementTranslator
    {
        public Measurement ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "Measurement");
            // The BaseUnitContext element is optional. When it is absent, BaseUnitContext stays
            // null and HasBaseUnitContext is false.
            var context = root.Element("BaseUnitContext");
            // Elements called on a sequence yields nothing when the Items or Settings container is
            // missing, so Items and Settings become empty lists instead of causing an error.
            // Settings keep their order and any duplicate names.
            return new Measurement
            {
                Id = XmlFile.Attribute(root, "id"),
                DateTime = XmlFile.Date(root, "dateTime"),
                Type = XmlFile.Enum<MeasurementType>(root, "type"),
                SensorKey = XmlFile.Attribute(root, "sensorKey"),
                SensorName = XmlFile.Attribute(root, "sensorName"),
                Error = ReadError(root),
                Items = root.Elements("Items").Elements("Item").Select(ReadItem).ToList(),
                Settings = root.Elements("Settings").Elements("Setting")
                    .Select(s => new NamedString { Name = XmlFile.Attribute(s, "name"), Text = s.Value }).ToList(),
                BaseUnitContext = context == null ? null : new BaseUnitContext
                {
                    SessionIndex = XmlConvert.ToInt32(XmlFile.Attribute(context, "sessionIndex")),
                    SessionId = XmlFile.Attribute(context, "sessionId"),
                    SessionStartDate = XmlFile.Date(context, "sessionStartDate"),
                },
                Metadata = ReadMetadata(XmlFile.Element(root, "Metadata")),
                DebugMetadata = ReadMetadata(XmlFile.Element(root, "DebugMetadata")),
            };
        }

        private static NamedString ReadError(XElement parent)
        {
            var error = parent.Element("Error");
            // This helper serves both the measurement and its items. A missing Error element gives
            // null, and the element's text becomes Text.
            return error == null ? null : new NamedString { Name = XmlFile.Attribute(error, "name"), Text = error.Value };
        }

        private static MeasurementItem ReadItem(XElement item)
        {
            // Waveform is optional. Samples are whitespace-separated numbers: Split with a null
            // separator splits on any whitespace, and RemoveEmptyEntries drops the gaps, so "1.5
            // 2\n3" gives [1.5, 2, 3].
            var waveform = item.Element("Waveform");
            return new MeasurementItem
            {
                Key = XmlFile.Attribute(item, "key"),
                Name = XmlFile.Attribute(item, "name"),
                Error = ReadError(item),
                ScaledValue = ReadValue(XmlFile.Element(item, "ScaledValue")),
                UnscaledValue = ReadValue(XmlFile.Element(item, "UnscaledValue")),
                Waveform = waveform == null ? null : new Waveform
                {
                    Unit = XmlFile.Attribute(waveform, "unit"),
                    SampleRate = XmlConvert.ToSingle(XmlFile.Attribute(waveform, "sampleRate")),
                    TimeOrigin = XmlConvert.ToSingle(XmlFile.Attribute(waveform, "timeOrigin")),
                    Samples = waveform.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .Select(XmlConvert.ToSingle).ToArray(),
                },
            };
        }

        private static ItemValue ReadValue(XElement element)
        {
            // The Value child may be missing. Unit is still read, but Value and Digits both stay
            // null, and the digits attribute is read only when Value exists. For example, <Value
            // digits="2">1.25</Value> gives 1.25 with 2 digits.
            var value = element.Element("Value");
            return new ItemValue
            {
                Unit = XmlFile.Attribute(element, "unit"),
                Value = value == null ? (decimal?)null : XmlConvert.ToDecimal(value.Value),
                Digits = value == null ? (int?)null : XmlConvert.ToInt32(XmlFile.Attribute(value, "digits")),
            };
        }

        /// <summary>
        /// Recurses into each nested Metadata element. A leaf gets an empty Children list rather
        /// than null, so Metadata.HasChildren works on every node.
        /// </summary>
        private static Metadata ReadMetadata(XElement element)
        {
            return new Metadata
            {
                Key = XmlFile.Attribute(element, "key"),
                Name = XmlFile.Attribute(element, "name"),
                Text = XmlFile.Attribute(element, "text"),
                Children = element.Elements("Metadata").Select(ReadMetadata).ToList(),
            };
        }
    }
}
