using System.Collections.Generic;

namespace X2Sdk.Models
{
    /// <summary>
    /// A sensor setting with one of a list of choices; Value is one of the Entries.
    /// </summary>
    public class EnumSetting : ISettingBase
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public IEnumerable<EnumSettingEntry> Entries { get; internal set; }
        public EnumSettingEntry Value { get; set; }
    }
}
