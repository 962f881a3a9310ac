namespace X2Sdk.Models
{
    /// <summary>
    /// A named text, such as a measurement setting or an error (Name is the error's code).
    /// </summary>
    public class NamedString
    {
        public string Name { get; internal set; }
        public string Text { get; internal set; }
    }
}
