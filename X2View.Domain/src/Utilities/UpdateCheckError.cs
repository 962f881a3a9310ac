namespace X2View.Domain.Utilities
{
    /// <summary>
    /// The Error element of an <see cref="UpdateCheck"/> answer (UpdateCheck.xsd): the reason as text.
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class UpdateCheckError
    {
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }
    }
}
