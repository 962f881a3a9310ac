namespace X2Sdk.Models
{
    /// <summary>
    /// One choice of an <see cref="EnumSetting"/>.
    /// </summary>
    public class EnumSettingEntry
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
    }
}
