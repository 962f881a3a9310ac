/*
 * Mutable models for probe settings. ProbeSettings holds a probe key and a list typed by the
 * shared KeyAndName base. Each subtype adds its own value: a boolean, a decimal range with bounds,
 * step and unit, or a string with a list of entries.
 */
using System.Collections.Generic;

namespace X2View.Domain.InstrumentCommunication
{
    public class ProbeSettings
    {
        /// <summary>
        /// Starts Items as an empty list, so callers can add to it right away.
        /// </summary>
        public ProbeSettings()
        { Items = new List<KeyAndName>(); }

        public List<KeyAndName> Items { get; set; }
        public string ProbeKey { get; set; }
    }

    public class BooleanSetting : KeyAndName
    {
        public bool Value { get; set; }
    }
    public class KeyAndName 
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }

    public class RangeSetting : KeyAndName
    {
        public decimal Value { get; set; }
        public decimal Min { get; set; }
        public decimal Step { get; set; }
        public decimal Max { get; set; }
        public string Unit { get; set; }
    }

    public class EnumSetting : KeyAndName
    {

        /// <summary>
        /// Starts Entries as an empty list rather than null.
        /// </summary>
        public EnumSetting()
        {
            Entries = new List<EnumSettingEntry>();
        }

        public List<EnumSettingEntry> Entries { get; set; }
        public string Value { get; set; }

    }

    public class EnumSettingEntry : KeyAndName
    {
       
    }
}
