namespace X2View.Domain.Utilities
{
    using System.Xml.Serialization;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.233")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class UpdateCheck : XsdBase {
        
    
        private object itemField;
    
        protected override XmlSerializer Serializer { get { return serializer; } }
    
        protected override string[] Schemas { get { return schemas; } }

        public static UpdateCheck Deserialize(string xmlData)
        {
            return (UpdateCheck)Deserialize(xmlData, serializer, schemas);
        }

        [System.Xml.Serialization.XmlElementAttribute("Error", typeof(UpdateCheckError), Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("OK", typeof(string), Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public object Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }

        private static readonly string[] schemas = new[] { global::X2View.Domain.Properties.Resources.UpdateCheck };
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(UpdateCheck));
    }
}
