/*
 * Helpers that the translators chain together. Read loads the byte array and checks the root's
 * name, then Element and Attribute walk down from that root and turn a missing node into a
 * FormatException that names the parent and the missing name. Enum and Date parse the text of a
 * required attribute, while OptionalInt reads one that may be absent. Write turns an element back
 * into UTF-8 bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reading and writing of the base unit's XML files, shared by the translators. A file that is
    /// not XML, has another root, or lacks a required element or attribute throws.
    /// </summary>
    internal static class XmlFile
    {
        internal static XElement Read(byte[] data, string rootName)
        {
            XElement root;
            using (var stream = new MemoryStream(data))
            {
                root = XDocument.Load(stream).Root;
            }
            // The string converts to an XName, so the name must match exactly and carry no
            // namespace; for example, a root named Measurement read with "SurveyScale" throws.
            if (root.Name != rootName)
            {
                throw new FormatException(string.Format("Expected a {0} file, not {1}.", rootName, root.Name));
            }
            return root;
        }

        internal static byte[] Write(XElement root)
        {
            // ToString writes no XML declaration, so the bytes start with the root element.
            return Encoding.UTF8.GetBytes(root.ToString());
        }

        internal static XElement Element(XElement parent, string name)
        {
            var element = parent.Element(name);
            if (element == null)
            {
                throw new FormatException(string.Format("{0} has no {1}.", parent.Name, name));
            }
            return element;
        }

        internal static string Attribute(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            if (attribute == null)
            {
                throw new FormatException(string.Format("{0} has no {1}.", element.Name, name));
            }
            return attribute.Value;
        }

        internal static T Enum<T>(XElement element, string name)
        {
            // Enum.Parse is case-sensitive here and also accepts numeric text; an unknown name
            // throws ArgumentException, not FormatException.
            return (T)System.Enum.Parse(typeof(T), Attribute(element, name));
        }

        internal static DateTime Date(XElement element, string name)
        {
            // Local mode turns a text carrying an offset or Z into the machine's local time; a
            // text without one is taken as local already.
            return XmlConvert.ToDateTime(Attribute(element, name), XmlDateTimeSerializationMode.Local);
        }

        /// <summary>
        /// Returns null when the attribute is absent.
        /// </summary>
        internal static int? OptionalInt(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            // An attribute that is present but is not an integer still throws.
            return attribute == null ? (int?)null : XmlConvert.ToInt32(attribute.Value);
        }
    }
}
