/*
 * Parses a session XML document of format version 0, 1 or 2 into a Session after schema
 * validation. Validation uses the matching embedded schema; errors abort the read and warnings are
 * only logged. Each Session element's Measurements, PanelLayouts and DetectorIcons children are
 * then walked. Measurements become X2Measurement objects in ReadMeasurements, layouts are appended
 * to PanelLayouts and icons are added to DetectorIcons by probe key. ParseValue, ReadMetadata and
 * ExtractError share the per-item parsing, and ReadMetadata recurses for nested metadata.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using X2View.Domain.Properties;
using X2View.Domain.Session;
using X2View.Domain.Utilities;

namespace X2View.Domain.FileIO
{
	internal static class SessionReaders
	{
		internal static void ReadSessionVersion0Or1Or2(XmlDocument xmlDocument, Session.Session session, int version)
		{
			// Only versions 0, 1 and 2 add a schema here. The version also decides which optional
			// attributes are read later: key in metadata from version 1 on, and timeOrigin from
			// version 2 on.
			switch (version)
			{
				case 0:
					xmlDocument.Schemas.Add(null, XmlReader.Create(new StringReader(Resources.Session_v0)));
					break;
				case 1:
					xmlDocument.Schemas.Add(null, XmlReader.Create(new StringReader(Resources.Session_v1)));
					break;
				case 2:
					xmlDocument.Schemas.Add(null, XmlReader.Create(new StringReader(Resources.Session_v2)));
					break;
			}

			// A validation error makes ValidationEventHandler throw XmlSchemaException out of
			// Validate, so nothing is read from a document that fails the schema.
			xmlDocument.Validate(ValidationEventHandler);

			var nodeList = xmlDocument.DocumentElement.GetElementsByTagName("Session");
			foreach (XmlNode node in nodeList)
			{
				foreach (XmlNode childNode in node.ChildNodes)
				{
					if (childNode.Name.Equals("Measurements"))
					{
						foreach (XmlNode measurementNode in childNode.ChildNodes)
						{
							//Parse measurement type
							string measurementId = measurementNode.Attributes["id"].InnerText;
							// The dateTime text is parsed as an XML date and converted to local
							// time.
							DateTime measurementDateTime = 	 XmlConvert.ToDateTime((measurementNode.Attributes["dateTime"].InnerText), XmlDateTimeSerializationMode.Local);
							// Type strings other than the three listed fall back to Template.
							MeasurementType measurementType = Session.MeasurementType.Template;
							string measurementTypeString = measurementNode.Attributes["type"].InnerText;
							if (measurementTypeString.Equals("Template"))
								measurementType = Session.MeasurementType.Template;
							else if (measurementTypeString.Equals("Progressed"))
								measurementType = Session.MeasurementType.Progressed;
							else if (measurementTypeString.Equals("Completed"))
								measurementType = Session.MeasurementType.Completed;
							string measurementdetectorKey = measurementNode.Attributes["probeKey"].InnerText;
							string measurementDetectorName = measurementNode.Attributes["probeName"].InnerText;
							bool measurementTagged = XmlConvert.ToBoolean(measurementNode.Attributes["tagged"].InnerText);
							string measurementComment = measurementNode["Comment"].InnerText;
							// ExtractError returns empty strings when the measurement has no Error
							// element. That case becomes a null name below, and a null name makes
							// the writer omit the element again.
							string errorValue, errorName = ExtractError(measurementNode, out errorValue);
							if (string.IsNullOrEmpty(errorName) && string.IsNullOrEmpty(errorValue))
								errorName = null;

							// These defaults stand until a BaseUnitContext child overrides them.
							// The index text is parsed as an integer when the measurement is
							// built, so it must be present and numeric.
							string baseUnitSessionIndex = String.Empty;
							string baseUnitSessionId = String.Empty;
							DateTime baseUnitSessionStartDate = DateTime.Now;
							List<MeasurementValue> scaledValues = new List<MeasurementValue>();
							List<MeasurementValue> unscaledValues = new List<MeasurementValue>();
							List<Waveform> waveforms = new List<Waveform>();
							List<KeyValuePair<string, string>> settings = new List<KeyValuePair<string, string>>();
							Metadata metadata = new Metadata();
							var debugMetadata = new Metadata();

							foreach (XmlNode measurementChild in measurementNode.ChildNodes)
							{
								if (measurementChild.Name.Equals("Items"))
								{
									foreach (XmlNode measurementItem in measurementChild.ChildNodes)
									{
										foreach (XmlNode item in measurementItem.ChildNodes)
										{
											if (item.Name.Equals("ScaledValue"))
											{
												// Scaled and unscaled values of an item both take
												// key, name, error and metadata from the shared Item
												// element, so they receive the same error and
												// metadata.
												scaledValues.Add(ParseValue(measurementItem, item, version));
											}
											else if (item.Name.Equals("UnscaledValue"))
											{
												unscaledValues.Add(ParseValue(measurementItem, item, version));
											}
											else if (item.Name.Equals("Waveform"))
											{
												float sampleRate = XmlConvert.ToSingle(item.Attributes["sampleRate"].InnerText);
                                                float timeOrigin = 0.0f;
                                                if (version >= 2)
                                                    timeOrigin = XmlConvert.ToSingle(item.Attributes["timeOrigin"].InnerText);
												string unit = item.Attributes["unit"].InnerText;
												string key = measurementItem.Attributes["key"].InnerText;
												string name = measurementItem.Attributes["name"].InnerText;
												// Samples hold four-byte floats in BitConverter's
												// machine byte order, the same order the writer
												// produces.
												byte[] bytes = Convert.FromBase64String(item["Samples"].InnerText);
												var yValues = new float[bytes.Length / 4];
												var xValues = new float[bytes.Length / 4];
												// The x value of sample n is n*1000/sampleRate,
												// computed from the byte offset i = 4n. For example,
												// sampleRate 2000 gives factor 1000/8000 = 0.125, so
												// sample 3 at i = 12 gets x = 1.5.
												float intervalSize = sampleRate * 4;
												float factor = 1000.0f / intervalSize;
												bool containsInvalidSample = false;

												for (int i = 0; i < bytes.Length; i += 4)
												{
													int sampleIndex = i / 4;
													xValues[sampleIndex] = factor * i;
													yValues[sampleIndex] = BitConverter.ToSingle(bytes, i);

													// Infinite or NaN samples are kept but flagged, so
													// the Waveform knows its data is not all finite.
													if (float.IsInfinity(yValues[sampleIndex]) || float.IsNaN(yValues[sampleIndex]))
													{
														containsInvalidSample = true;
													}
												}

												int digits = 0;
												// The waveform's display digits come from the
												// sibling scaled value and stay 0 when that value or
												// its digits are absent.
												if (measurementItem["ScaledValue"]["Value"] != null && measurementItem["ScaledValue"]["Value"].Attributes["digits"] != null)
													digits = Int32.Parse(measurementItem["ScaledValue"]["Value"].Attributes["digits"].InnerText);

												waveforms.Add(new Waveform(unit, key, name, sampleRate, xValues, yValues, digits, timeOrigin, containsInvalidSample));
											}
										}
									}
								}
								else if (measurementChild.Name.Equals("Settings"))
								{
									foreach (XmlNode setting in measurementChild.ChildNodes)
									{
										// Each setting's value is the text of its first child
										// node.
										settings.Add(new KeyValuePair<string, string>(setting.Attributes["name"].InnerText, setting.FirstChild.Value));
									}
								}
								else if (measurementChild.Name.Equals("BaseUnitContext"))
								{
									baseUnitSessionIndex = measurementChild["SessionIndex"].InnerText;
									baseUnitSessionId = measurementChild["SessionId"].InnerText;
									baseUnitSessionStartDate = XmlConvert.ToDateTime(measurementChild["SessionStartDate"].InnerText, XmlDateTimeSerializationMode.Local);
								}
								else if (measurementChild.Name.Equals("Metadata"))
								{
									// A later Metadata or DebugMetadata element replaces an
									// earlier one; only the last of each is kept.
									metadata = ReadMetadata(measurementChild, version);
								}
								else if (measurementChild.Name.Equals("DebugMetadata"))
								{
									debugMetadata = ReadMetadata(measurementChild, version);
								}
							}

							session.ReadMeasurements.Add(new X2Measurement(
								measurementId,
								Int32.Parse(baseUnitSessionIndex),
								measurementType,
								measurementDateTime,
								measurementdetectorKey,
								measurementDetectorName,
								new MeasurementContext(baseUnitSessionId, baseUnitSessionIndex, baseUnitSessionStartDate),
								scaledValues,
								unscaledValues,
								waveforms,
								metadata,
								settings,
								debugMetadata,
								new KeyValuePair<string, string>(errorName, errorValue), 
								measurementTagged, 
								measurementComment));
						}
					}

					if (childNode.Name.Equals("PanelLayouts"))
					{
						foreach (XmlNode layoutNode in childNode.ChildNodes)
						{
							PanelLayout layout = new PanelLayout
							{
								ColumnsPerRow = XmlConvert.ToInt32(layoutNode.Attributes["columnsPerRow"].InnerText),
								DetectorKey = layoutNode.Attributes["probeKey"].InnerText,
								FontScale = XmlConvert.ToSingle(layoutNode.Attributes["fontScale"].InnerText),
								Name = layoutNode.Attributes["name"].InnerText
							};

							foreach (XmlNode key in layoutNode.ChildNodes)
							{
								// Keys keep document order, one per child element.
								layout.Keys.Add(key.InnerText);
							}
							session.PanelLayouts.Add(layout);
						}
					}

					if (childNode.Name.Equals("DetectorIcons"))
					{
						foreach (XmlNode iconNode in childNode.ChildNodes)
						{
							Detector detector = new Detector
							{
								Key = iconNode.Attributes["probeKey"].InnerText,
								Icon = Convert.FromBase64String(iconNode.FirstChild.Value)
							};

							// Icons are stored by probe key and decoded from the Base64 text of
							// the first child.
							session.DetectorIcons.Add(detector.Key, detector);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a metadata tree in which each child element, whatever its name, becomes a nested
		/// entry read recursively. Version 0 files have no key attribute, so their keys are empty
		/// strings.
		/// </summary>
		private static Metadata ReadMetadata(XmlNode xmlNode, int version)
		{
			var result = new Metadata
			{
				Name = xmlNode.Attributes["name"].InnerText,
				Text = xmlNode.Attributes["text"].InnerText,
				Key = version == 0 ? "" : xmlNode.Attributes["key"].InnerText
			};

			foreach (XmlNode item in xmlNode.ChildNodes)
			{
				result.Data.Add(ReadMetadata(item, version));
			}

			return result;
		}

		/// <summary>
		/// Errors abort validation by throwing; warnings are only logged and reading continues.
		/// </summary>
		private static void ValidationEventHandler(object sender, ValidationEventArgs validationEventArgs)
		{
			switch (validationEventArgs.Severity)
			{
				case XmlSeverityType.Error:
					throw new XmlSchemaException("The file provided is in the wrong format.");
				case XmlSeverityType.Warning:
					X2VLogger.Log(validationEventArgs.Message, validationEventArgs.Exception);
					break;
			}
		}

		/// <summary>
		/// When no Value element exists, both value and digits come back null, e.g. for an item
		/// written without a number. The value text is parsed with the invariant culture, matching
		/// XmlWriter's culture-independent number output.
		/// </summary>
		private static MeasurementValue ParseValue(XmlNode measurementItem, XmlNode item, int version)
		{
			string key = measurementItem.Attributes["key"].InnerText;
			string label = measurementItem.Attributes["name"].InnerText;
			string unit = item.Attributes["unit"].InnerText;
			var value = new decimal?();
			var digits = new int?();
			if (item["Value"] != null)
			{
				value = decimal.Parse(item["Value"].InnerText, CultureInfo.InvariantCulture);
				// The digits attribute is only read when a Value element is present; without one,
				// both value and digits stay null, and digits stays null without the attribute.
				if (item["Value"].Attributes["digits"] != null)
					digits = int.Parse(item["Value"].Attributes["digits"].InnerText);
			}

			string errorValue;
			string errorName = ExtractError(measurementItem, out errorValue);

			var metadata = new Metadata();
			if (measurementItem["Metadata"] != null)
				metadata = ReadMetadata(measurementItem["Metadata"], version);

			return new MeasurementValue(
				label,
				key,
				unit,
				value, 
				digits,
				new KeyValuePair<string, string>(errorName, errorValue),
				metadata);
		}

		/// <summary>
		/// Returns the Error element's name attribute, and its text through errorValue; both are
		/// empty strings when there is no Error child.
		/// </summary>
		private static string ExtractError(XmlNode measurementItem, out string errorValue)
		{
            var errorName = String.Empty;
            errorValue = String.Empty;
			if (measurementItem["Error"] != null)
			{
				errorName = measurementItem["Error"].Attributes["name"].Value;
				errorValue = measurementItem["Error"].InnerText;
			}
		    return errorName;
		}
	}
}
