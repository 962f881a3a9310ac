namespace X2Sdk.Models
{
    /// <summary>
    /// The state of one sensor as the base unit reports it.
    /// </summary>
    public class SensorState
    {
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        public SensorType Type { get; internal set; }
        public SensorStatus Status { get; internal set; }
    }
}
