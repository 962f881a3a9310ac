/*
 * Loads a saved X2View session from a stream. The stream is parsed into an XmlDocument with the
 * embedded schema attached. ReadSession then checks the root element name and its version and md5
 * attributes, and rejects files newer than the caller's supported version. It then verifies the
 * MD5 of the root's inner XML before handing the document to SessionReaders for the actual
 * content. Every structural problem surfaces as XmlSyntaxException with the same
 * not-an-X2View-file message; a newer file raises NotSupportedException, and a hash mismatch
 * raises InvalidDataException.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Schema;
using X2View.Domain.Properties;
using X2View.Domain.Session;
using X2View.Domain.Utilities;
using X2View.Language;

// ReSharper disable once CheckNamespace
namespace X2View.Domain.FileIO
{
	public class SessionReader
	{
		public static string Schema = Resources.X2View;

		/// <summary>
		/// fileVersion is the highest version this build accepts. For example, a file with
		/// version="3" read with fileVersion 2 throws NotSupportedException, while version="1" is
		/// accepted and recorded as PreviousFileVersion.
		/// </summary>
		public static Session.Session ReadSession(Stream stream, int fileVersion)
		{
			var xmlDocument = ReadSessionFileToXmlDoc(stream);

			var documentElement = xmlDocument.DocumentElement;
			if (documentElement == null)
			{
				throw new XmlSyntaxException(Strings.OpenFile_ErrorMessageBox_NotX2ViewFile);
			}

			if (documentElement.Name != "X2View")
			{
				throw new XmlSyntaxException(Strings.OpenFile_ErrorMessageBox_NotX2ViewFile);
			}

			var versionAttribute = documentElement.Attributes["version"];
			if (versionAttribute == null)
			{
				throw new XmlSyntaxException(Strings.OpenFile_ErrorMessageBox_NotX2ViewFile);
			}

			int previousFileVersion;
			if (!int.TryParse(versionAttribute.Value, out previousFileVersion))
			{
				throw new XmlSyntaxException(Strings.OpenFile_ErrorMessageBox_NotX2ViewFile);
			}

			if (documentElement.Attributes["md5"] == null)
			{
				throw new XmlSyntaxException(Strings.OpenFile_ErrorMessageBox_NotX2ViewFile);
			}

			if (previousFileVersion > fileVersion)
			{
				throw new NotSupportedException(Strings.SessionReader_ReadSession_version_too_old);
			}

			var session = new Session.Session("1") { PreviousFileVersion = previousFileVersion };
			var md5Hash = documentElement.GetAttribute("md5");
			// The hash covers only the root's inner XML, so the root's own attributes, including
			// md5 itself, are not part of the hashed text.
			var xmlString = xmlDocument.DocumentElement.InnerXml;
			using (var md5 = MD5.Create())
			{
				if (!Md5Utilities.VerifyMd5Hash(md5, xmlString, md5Hash))
				{
					throw new InvalidDataException(Strings.SessionReader_ReadSession_The_file_is_corrupted_);
				}
			}

			// Content is parsed only after the integrity check passes, so a corrupted file never
			// partly fills the session.
			SessionReaders.ReadSessionVersion0Or1Or2(xmlDocument, session, previousFileVersion);
			return session;
		}

		internal static XmlDocument ReadSessionFileToXmlDoc(Stream stream)
		{
			var xDoc = new XmlDocument();
			var schemaSet = new XmlSchemaSet();
			var settings = new XmlReaderSettings
			{
				//Need this so that we don't lose whitespace and the stuff below still works
				IgnoreWhitespace = false
			};
			// Keeping whitespace matters because InnerXml includes whitespace nodes, and dropping
			// them would change the hashed text and fail the MD5 check.
			using (var reader = XmlReader.Create(stream, settings))
			{
				using (var schemaReader = XmlReader.Create(new StringReader(Schema)))
				{
					schemaSet.Add(null, schemaReader);
				}

				try
				{
					xDoc.Load(reader);
				}
				catch (XmlException)
				{
					// Malformed XML is reported with the same message as a well-formed file that
					// is not a session.
					throw new XmlSyntaxException(Strings.OpenFile_ErrorMessageBox_NotX2ViewFile);
				}
			}

			// Attaching the schema set here lets a later Validate call on the returned document
			// use it.
			xDoc.Schemas = schemaSet;
			return xDoc;
		}
	}
}
