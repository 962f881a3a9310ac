/*
 * Base for XML-serializable types that are checked against XSD schema text. Subclasses supply the
 * schema strings and serializer. Deserialize validates while reading, and Serialize validates the
 * freshly written XML by reading it back through a validating reader.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace X2View.Domain.Utilities
{
    public abstract class XsdBase
    {
        protected abstract string[] Schemas { get; }
        protected abstract XmlSerializer Serializer { get; }
        
        /// <summary>
        /// Each entry is schema source text, not a path. The null namespace argument makes the
        /// target namespace come from each schema itself.
        /// </summary>
        protected static XmlReaderSettings GetXmlValidationSettings(params string[] schemas)
        {
            var settings = new XmlReaderSettings();
            foreach (var schema in schemas)
            {
                using (var schemaReader = XmlReader.Create(new StringReader(schema)))
                {
                    settings.Schemas.Add(null, schemaReader);
                }
            }
            settings.ValidationType = ValidationType.Schema;
            return settings;
        }

        protected static object Deserialize(string xmlData, XmlSerializer serializer, string[] schemas)
        {
            using (var reader = new StringReader(xmlData))
            {
                // The current directory is given as the base URI so relative references in the
                // document resolve against it.
                using (var originalReader = XmlReader.Create(reader, null, new Uri(Environment.CurrentDirectory).ToString()))
                {
                    var settings = GetXmlValidationSettings(schemas);
                    // The validating reader wraps the plain one. No validation handler is
                    // attached, so a schema violation throws out of Deserialize instead of being
                    // ignored.
                    return serializer.Deserialize(XmlReader.Create(originalReader, settings));
                }
            }
        }

        public virtual string Serialize()
        {
            StreamReader sr = null;
            MemoryStream stream = null;
            try
            {
                stream = new MemoryStream();
                var nameSpaces = new XmlSerializerNamespaces();
                // An empty prefix mapped to an empty namespace stops XmlSerializer from adding the
                // xsi and xsd namespace declarations to the root.
                nameSpaces.Add(string.Empty, string.Empty);
                Serializer.Serialize(stream, this, nameSpaces);
                stream.Seek(0, SeekOrigin.Begin);
                sr = new StreamReader(stream, Encoding.UTF8);
                var settings = GetXmlValidationSettings(Schemas);
                var reader = XmlReader.Create(sr, settings);
                var sb = new StringBuilder();
                sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
                // ReadOuterXml returns an empty string for nodes other than elements and
                // attributes, such as the XML declaration and whitespace, so those are skipped.
                // The declaration is written by hand above instead.
                while (reader.Read())
                {
                    var outerXml = reader.ReadOuterXml();
                    if (outerXml != string.Empty)
                        sb.AppendLine(outerXml);
                }
                reader.Close();
                return sb.ToString();
            }
            catch (XmlSchemaValidationException)
            {
                // A schema violation during the read-back is reported as an InvalidDataException
                // that carries neither the validation message nor the inner exception.
                throw new InvalidDataException();
            }
            finally
            {
                if (sr != null) sr.Dispose();
                if (stream != null) stream.Dispose();
            }
        }
    }
}
