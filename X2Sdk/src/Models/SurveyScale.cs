namespace X2Sdk.Models
{
    /// <summary>
    /// The survey meter's dose bar.
    /// </summary>
    public class SurveyScale
    {
        public float Peak { get; internal set; }
        public float Level { get; internal set; }
        public bool Saturated { get; internal set; }
    }
}
