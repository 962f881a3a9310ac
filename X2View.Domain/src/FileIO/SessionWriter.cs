/*
 * Saves a Session as an X2View XML file whose root carries the format version and an MD5 hash of
 * its content. WriteSessionElement first renders the whole Session element to a string.
 * WriteSession wraps that string in the root element inside a temporary file, reloads the file as
 * a document and hashes the root's inner XML. It then stores the hash in the md5 attribute and
 * saves the result under the target name. The element layout mirrors what SessionReaders parses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using X2View.Domain.Session;
using X2View.Domain.Utilities;

namespace X2View.Domain.FileIO
{
    public class SessionWriter
    {
        public static void WriteSession(string filename, Session.Session session, int version)
        {
            // The temporary file sits next to the target, so a.xml gives a.xml.tmp; a leftover
            // from an earlier run is removed first.
            string tmpFileName = filename + ".tmp";
                
            DeleteFileAndIgnoreException(tmpFileName);

            using (var xmlWriter = XmlWriter.Create(tmpFileName))
            {
                string sessionData = WriteSessionElement(session);

                xmlWriter.WriteStartElement("X2View");
                xmlWriter.WriteStartAttribute("version");
                xmlWriter.WriteValue(version);
                xmlWriter.WriteEndAttribute();

                // The md5 attribute is written empty as a placeholder and filled in after the
                // document is reloaded.
                xmlWriter.WriteStartAttribute("md5");
                xmlWriter.WriteValue("");
                xmlWriter.WriteEndAttribute();

                // The fragment is inserted without escaping, so it must already be well-formed
                // XML, which its own XmlWriter produced.
                xmlWriter.WriteRaw(sessionData);

                xmlWriter.WriteEndElement();
            }

            using (var tmpFile = new FileStream(tmpFileName, FileMode.Open))
            {
                XmlDocument xmlDocument = SessionReader.ReadSessionFileToXmlDoc(tmpFile);
                 
                // The hash covers only the root's inner XML, which excludes the root's own
                // attributes, so filling in md5 afterwards does not change what was hashed.
                string hash = Md5Utilities.ComputeMd5(xmlDocument.DocumentElement.InnerXml);
                xmlDocument.DocumentElement.Attributes["md5"].Value = hash;

                // The target file is written only here, after the full document was rendered and
                // reloaded; the temporary file is removed afterwards.
                xmlDocument.Save(filename);
            }

            DeleteFileAndIgnoreException(tmpFileName);
        }

        /// <summary>
        /// Only IOException is swallowed, e.g. when another process locks the file. Other
        /// exceptions, such as a missing permission, propagate, and File.Delete raises nothing for
        /// a file that does not exist.
        /// </summary>
        private static void DeleteFileAndIgnoreException(string tmpFileName)
        {
            try
            {
                File.Delete(tmpFileName);
            }
            catch (IOException)
            {
                //The file cannot be deleted since some other process has a lock on it.
            }
        }

        /// <summary>
        /// Writes one attribute with a string value through WriteValue, which escapes the text.
        /// </summary>
        private static void WriteAttribute(XmlWriter writer, string attributeName, string attributeValue)
        {
            writer.WriteStartAttribute(attributeName);
            writer.WriteValue(attributeValue);
            writer.WriteEndAttribute();
        }

        private static string WriteSessionElement(Session.Session session)
        {
            // Fragment conformance lets the writer emit the Session element without an XML
            // declaration, so the string can be inserted raw under the root.
            var settings = new XmlWriterSettings
            {
                ConformanceLevel = ConformanceLevel.Fragment,
            };

            using (var stringWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    xmlWriter.WriteStartElement("Session");

                    xmlWriter.WriteStartElement("Measurements");
                    foreach (var measurement in session.Measurements)
                    {
                        // Progressed measurements are left out of the file.
                        if (measurement.Type == X2View.Domain.Session.MeasurementType.Progressed)
                            continue;

                        xmlWriter.WriteStartElement("Measurement");
                        WriteAttribute(xmlWriter, "id", measurement.Id);
                        // Dates are written in XML format in local time, matching the reader's
                        // local-mode parse.
                        WriteAttribute(xmlWriter, "dateTime", XmlConvert.ToString(measurement.DateTime, XmlDateTimeSerializationMode.Local));
                        WriteAttribute(xmlWriter, "type", measurement.Type.ToString());
                        WriteAttribute(xmlWriter, "probeKey", measurement.DetectorKey);
                        WriteAttribute(xmlWriter, "probeName", measurement.DetectorName);
                        WriteAttribute(xmlWriter, "tagged", XmlConvert.ToString(measurement.Tagged));

                        xmlWriter.WriteStartElement("Items");
                        // Items are driven by ScaledValues, and UnscaledValues is indexed in
                        // parallel, so it needs at least as many entries. The item's key and name
                        // come from the scaled value alone.
                        for (int i = 0; i < measurement.ScaledValues.Count; i++)
                        {
                            xmlWriter.WriteStartElement("Item");
                            WriteAttribute(xmlWriter, "key", measurement.ScaledValues[i].Key);
                            WriteAttribute(xmlWriter, "name", measurement.ScaledValues[i].Label);

                            xmlWriter.WriteStartElement("ScaledValue");
                            WriteAttribute(xmlWriter, "unit", measurement.ScaledValues[i].Unit);
                            if (measurement.ScaledValues[i].Value != null)
                            {
                                xmlWriter.WriteStartElement("Value");
                                // Digits is left out when null; the reader then keeps it null.
                                if (measurement.ScaledValues[i].Digits != null)
                                    WriteAttribute(xmlWriter, "digits", measurement.ScaledValues[i].Digits.ToString());
                                xmlWriter.WriteValue(measurement.ScaledValues[i].Value);
                                xmlWriter.WriteEndElement();
                            }
                            xmlWriter.WriteEndElement();

                            xmlWriter.WriteStartElement("UnscaledValue");
                            WriteAttribute(xmlWriter, "unit", measurement.UnscaledValues[i].Unit);
                            if (measurement.UnscaledValues[i].Value != null)
                            {
                                xmlWriter.WriteStartElement("Value");
                                if (measurement.UnscaledValues[i].Digits != null)
                                    WriteAttribute(xmlWriter, "digits", measurement.UnscaledValues[i].Digits.ToString());
                                xmlWriter.WriteValue(measurement.UnscaledValues[i].Value);
                                xmlWriter.WriteEndElement();
                            }
                            xmlWriter.WriteEndElement();

                            //look for the waveform with the same key as the value
                            Waveform waveform = null;
                            // When several waveforms share the key, the last one in the list is
                            // written.
                            foreach (var wf in measurement.Waveforms)
                            {
                                if (wf.Key.Equals(measurement.ScaledValues[i].Key))
                                    waveform = wf;
                            }

                            if (waveform != null)
                            {
                                xmlWriter.WriteStartElement("Waveform");
                                WriteAttribute(xmlWriter, "sampleRate", XmlConvert.ToString(waveform.SampleRate));
                                // timeOrigin is always written, though the reader only reads it
                                // from version 2 on.
                                WriteAttribute(xmlWriter, "timeOrigin", XmlConvert.ToString(waveform.TimeOrigin));
                                WriteAttribute(xmlWriter, "unit", waveform.Unit);

                                xmlWriter.WriteStartElement("Samples");
                                // Each sample becomes four bytes in BitConverter's machine order,
                                // e.g. 100 samples give a 400-byte array before Base64 encoding.
                                byte[] sampleBytes = new byte[waveform.SampleCount * 4];
                                for (int count = 0; count < waveform.SampleCount; count++)
                                {
                                    byte[] floatBytes = BitConverter.GetBytes(waveform.YSamples[count]);
                                    for (int j = 0; j < 4; j++)
                                    {
                                        sampleBytes[count * 4 + j] = floatBytes[j];
                                    }
                                }
                                xmlWriter.WriteValue(Convert.ToBase64String(sampleBytes));
                                xmlWriter.WriteEndElement();
                                xmlWriter.WriteEndElement();
                            }

                            // Only the scaled value's error and metadata are stored per item; the
                            // reader hands them to both the scaled and the unscaled value.
                            if (!String.IsNullOrEmpty(measurement.ScaledValues[i].Error.Key))
                            {
                                xmlWriter.WriteStartElement("Error");
                                WriteAttribute(xmlWriter, "name", measurement.ScaledValues[i].Error.Key);
                                xmlWriter.WriteValue(measurement.ScaledValues[i].Error.Value);
                                xmlWriter.WriteEndElement();
                            }

                            if (measurement.ScaledValues[i].Metadata != null)
                            {
                                WriteMetadata(measurement.ScaledValues[i].Metadata, xmlWriter);
                            }

                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElement("Settings");
                        foreach (KeyValuePair<string, string> setting in measurement.Settings)
                        {
                            xmlWriter.WriteStartElement("Setting");
                            WriteAttribute(xmlWriter, "name", setting.Key);
                            xmlWriter.WriteValue(setting.Value);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();

                        // Debug metadata gets its own outer element name, while its children are
                        // written as ordinary Metadata elements.
                        if (measurement.DebugMetadata != null)
                        {
                            WriteDebugMetadata(measurement.DebugMetadata, xmlWriter);
                        }

                        WriteMetadata(measurement.Metadata, xmlWriter);

                        // The SessionIndex written here is what the reader later parses as the
                        // measurement's integer index.
                        xmlWriter.WriteStartElement("BaseUnitContext");
                        xmlWriter.WriteStartElement("SessionId");
                        xmlWriter.WriteValue(measurement.MeasurementContext.SessionId);
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("SessionIndex");
                        xmlWriter.WriteValue(measurement.MeasurementContext.SessionIndex);
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteStartElement("SessionStartDate");
                        xmlWriter.WriteValue(measurement.MeasurementContext.SessionStartDate);
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();

                        // A null error name leaves the element out, and the reader turns its
                        // absence back into a null name.
                        if (measurement.ErrorName != null)
                        {
                            xmlWriter.WriteStartElement("Error");
                            WriteAttribute(xmlWriter, "name", measurement.ErrorName);
                            xmlWriter.WriteValue(measurement.ErrorValue);
                            xmlWriter.WriteEndElement();
                        }

                        xmlWriter.WriteStartElement("Comment");
                        xmlWriter.WriteValue(measurement.Comment);
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("PanelLayouts");
                    foreach (PanelLayout panelLayout in session.PanelLayouts)
                    {
                        xmlWriter.WriteStartElement("Layout");
                        WriteAttribute(xmlWriter, "probeKey", panelLayout.DetectorKey);
                        WriteAttribute(xmlWriter, "name", panelLayout.Name);
                        WriteAttribute(xmlWriter, "columnsPerRow", XmlConvert.ToString(panelLayout.ColumnsPerRow));
                        WriteAttribute(xmlWriter, "fontScale", XmlConvert.ToString(panelLayout.FontScale));

                        foreach (string key in panelLayout.Keys)
                        {
                            xmlWriter.WriteStartElement("Key");
                            xmlWriter.WriteValue(key);
                            xmlWriter.WriteEndElement();
                        }

                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("DetectorIcons");
                    // Icons are written as probe key and Base64 bytes, the form the reader decodes
                    // back into DetectorIcons.
                    foreach (var icon in session.DetectorIcons)
                    {
                        xmlWriter.WriteStartElement("Icon");
                        WriteAttribute(xmlWriter, "probeKey", icon.Key);
                        xmlWriter.WriteValue(Convert.ToBase64String(icon.Value.Icon));
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                }
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// Has the same layout as WriteMetadata except for the outer element name, which lets the
        /// reader tell debug metadata from ordinary metadata among a measurement's children.
        /// </summary>
        private static void WriteDebugMetadata(Metadata metadata, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("DebugMetadata");

            WriteAttribute(xmlWriter, "name", metadata.Name);
            WriteAttribute(xmlWriter, "text", metadata.Text);
            WriteAttribute(xmlWriter, "key", metadata.Key);

            foreach (Metadata data in metadata.Data)
            {
                WriteMetadata(data, xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Writes the metadata tree depth-first, one nested Metadata element per entry. The key
        /// attribute is always written, though version 0 files are read without it.
        /// </summary>
        private static void WriteMetadata(Metadata metadata, XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Metadata");

            WriteAttribute(xmlWriter, "name", metadata.Name);
            WriteAttribute(xmlWriter, "text", metadata.Text);
            WriteAttribute(xmlWriter, "key", metadata.Key);

            foreach (Metadata data in metadata.Data)
            {
                WriteMetadata(data, xmlWriter);
            }

            xmlWriter.WriteEndElement();
        }
    }
}
