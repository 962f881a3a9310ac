namespace X2Sdk.Models
{
    /// <summary>
    /// One quantity of a measurement, e.g. the dose.
    /// </summary>
    public class MeasurementItem
    {
        /// <summary>The item key, see <see cref="Constants.MeasurementConstants"/>.</summary>
        public string Key { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>Null when the item has no error.</summary>
        public NamedString Error { get; internal set; }
        public ItemValue ScaledValue { get; internal set; }
        public ItemValue UnscaledValue { get; internal set; }
        /// <summary>Null when the item has no waveform.</summary>
        public Waveform Waveform { get; internal set; }
    }
}
