namespace X2Sdk.Models
{
    /// <summary>
    /// A sensor setting that is on or off.
    /// </summary>
    public class BooleanSetting : ISettingBase
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public bool Value { get; set; }
    }
}
