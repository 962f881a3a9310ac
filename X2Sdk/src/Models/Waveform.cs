namespace X2Sdk.Models
{
    /// <summary>
    /// The sampled curve of a measurement item.
    /// </summary>
    public class Waveform
    {
        public float[] Samples { get; internal set; }
        /// <summary>Samples per second.</summary>
        public float SampleRate { get; internal set; }
        public string Unit { get; internal set; }
        public float TimeOrigin { get; internal set; }
    }
}
