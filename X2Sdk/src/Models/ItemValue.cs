namespace X2Sdk.Models
{
    /// <summary>
    /// A scaled or unscaled value of a measurement item; Value and Digits are null when the value
    /// is missing.
    /// </summary>
    public class ItemValue
    {
        public decimal? Value { get; internal set; }
        public int? Digits { get; internal set; }
        public string Unit { get; internal set; }
    }
}
