namespace X2Sdk.Models
{
    /// <summary>
    /// The identity of the base unit.
    /// </summary>
    public class Identity
    {
        public string Name { get; internal set; }
        public string ArticleNumber { get; internal set; }
        public string SerialNumber { get; internal set; }
        public string UniqueId { get; internal set; }
    }
}
