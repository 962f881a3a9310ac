namespace X2Sdk.Models
{
    /// <summary>
    /// The sensor application installed on the base unit.
    /// </summary>
    public class Apk
    {
        public int? InterfaceGeneration { get; internal set; }
    }
}
