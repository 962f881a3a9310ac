/*
 * Converts the probe settings file to a SensorSettings and back. ReadBytes maps each known child
 * element to one ISettingBase in document order. WriteBytes walks that same list and writes each
 * setting under its runtime class name, so a read followed by a write keeps both the order and the
 * element names.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads and writes /settings/probesettings.xml, shaped as its sample under
    /// stubs/BaseUnit/data. Elements other than the three setting kinds are skipped.
    /// </summary>
    public class SensorSettingsTranslator
    {
        public SensorSettings ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "ProbeSettings");
            var settings = new List<ISettingBase>();
            foreach (var element in root.Elements())
            {
                // Elements are matched only by local name, and any unknown name falls through the
                // switch without adding anything.
                switch (element.Name.LocalName)
                {
                    case "BooleanSetting":
                        settings.Add(new BooleanSetting
                        {
                            Key = XmlFile.Attribute(element, "key"),
                            Name = XmlFile.Attribute(element, "name"),
                            Value = XmlConvert.ToBoolean(XmlFile.Attribute(element, "value")),
                        });
                        break;
                    case "EnumSetting":
                        // The entries are collected first because the chosen Value is looked up
                        // among them.
                        var entries = element.Elements("Entry").Select(e => new EnumSettingEntry
                        {
                            Key = XmlFile.Attribute(e, "key"),
                            Name = XmlFile.Attribute(e, "name"),
                        }).ToList();
                        var value = XmlFile.Attribute(element, "value");
                        // First throws InvalidOperationException when the value attribute names no
                        // entry's key. When keys repeat, the first matching entry becomes Value.
                        settings.Add(new EnumSetting
                        {
                            Key = XmlFile.Attribute(element, "key"),
                            Name = XmlFile.Attribute(element, "name"),
                            Entries = entries,
                            Value = entries.First(e => e.Key == value),
                        });
                        break;
                    case "RangeSetting":
                        settings.Add(new RangeSetting
                        {
                            Key = XmlFile.Attribute(element, "key"),
                            Name = XmlFile.Attribute(element, "name"),
                            Unit = XmlFile.Attribute(element, "unit"),
                            Min = XmlConvert.ToDouble(XmlFile.Attribute(element, "min")),
                            Max = XmlConvert.ToDouble(XmlFile.Attribute(element, "max")),
                            Step = XmlConvert.ToDouble(XmlFile.Attribute(element, "step")),
                            Value = XmlConvert.ToDouble(XmlFile.Attribute(element, "value")),
                        });
                        break;
                }
            }
            // Settings holds the concrete list that the typed views in SensorSettings filter.
            return new SensorSettings { SensorKey = XmlFile.Attribute(root, "sensorKey"), Settings = settings };
        }

        public byte[] WriteBytes(SensorSettings settings)
        {
            var root = new XElement("ProbeSettings", new XAttribute("sensorKey", settings.SensorKey));
            foreach (var setting in settings.Settings)
            {
                // The element name is the runtime type name, which is BooleanSetting, EnumSetting
                // or RangeSetting, the same names ReadBytes switches on. Key and name come first
                // for every kind.
                var element = new XElement(setting.GetType().Name,
                    new XAttribute("key", setting.Key), new XAttribute("name", setting.Name));
                // Exactly one of these casts succeeds for the three known kinds. Any other
                // ISettingBase is written with only its key and name.
                var boolean = setting as BooleanSetting;
                var choice = setting as EnumSetting;
                var range = setting as RangeSetting;
                if (boolean != null)
                {
                    // XmlConvert writes "true" or "false", the form that XmlConvert.ToBoolean
                    // reads back.
                    element.Add(new XAttribute("value", XmlConvert.ToString(boolean.Value)));
                }
                else if (choice != null)
                {
                    // Value must be set, because its Key is written as the choice. All entries are
                    // written again as Entry children in their stored order.
                    element.Add(new XAttribute("value", choice.Value.Key),
                        choice.Entries.Select(e => new XElement("Entry", new XAttribute("key", e.Key), new XAttribute("name", e.Name))));
                }
                else if (range != null)
                {
                    // The numbers are written in invariant XML form, for example 0.5 as "0.5".
                    // Value is written as it stands and is not checked against Min, Max or Step.
                    element.Add(new XAttribute("unit", range.Unit),
                        new XAttribute("min", XmlConvert.ToString(range.Min)),
                        new XAttribute("max", XmlConvert.ToString(range.Max)),
                        new XAttribute("step", XmlConvert.ToString(range.Step)),
                        new XAttribute("value", XmlConvert.ToString(range.Value)));
                }
                // Elements are appended in list order, so the file keeps the order the base unit
                // gave.
                root.Add(element);
            }
            return XmlFile.Write(root);
        }
    }
}
