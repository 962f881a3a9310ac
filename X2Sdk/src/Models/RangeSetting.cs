namespace X2Sdk.Models
{
    /// <summary>
    /// A sensor setting with a number from Min to Max in steps of Step.
    /// </summary>
    public class RangeSetting : ISettingBase
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public string Unit { get; internal set; }
        public double Min { get; internal set; }
        public double Max { get; internal set; }
        public double Step { get; internal set; }
        public double Value { get; set; }
    }
}
