/*
 * Converts SDK measurement and panel-layout objects into the matching domain objects. Each
 * measurement item yields one scaled and one unscaled MeasurementValue at the same list index,
 * plus a Waveform when it carries samples. The metadata trees are copied recursively, and nodes
 * under the notes key are pulled out into a comment string. When the measurement has no base-unit
 * context, the session gets index 0, a fresh GUID id and the current time.
 */
using System;
using System.Collections.Generic;
using X2Sdk.Models;
using X2View.Utils;
using PanelLayout = X2View.Domain.Session.PanelLayout;

namespace X2View.Domain.Session
{
  internal static class MeasurementParserSdk
  {

    public static X2Measurement ParseMeasurementFromBaseUnit(this Measurement measurement)
    {
      // Each metadata conversion resets this out value, so the comment that reaches X2Measurement
      // comes from measurement.Metadata alone; a notes node found only in DebugMetadata is
      // discarded by the second call.
      string comment;
      // With no error, a default pair with null name and text is passed. Item-level errors below
      // use empty strings instead.
      var error = measurement.Error == null
          ? new KeyValuePair<string, string>()
          : new KeyValuePair<string, string>(measurement.Error.Name, measurement.Error.Text);

      var debugMetadata = ConstructMetadataAndExtractComment(measurement.DebugMetadata, out comment);
      var metadata = ConstructMetadataAndExtractComment(measurement.Metadata, out comment);
      var settings = ConvertNamedString(measurement.Settings);

      var scaledValues = new List<MeasurementValue>();
      var unscaledValues = new List<MeasurementValue>();
      var waveforms = new List<Waveform>();

      foreach (var measurementItem in measurement.Items)
      {
        Metadata data = null;
        // Both MeasurementValues of an item share this error pair, even when only one side has a
        // value.
        var itemErrorName = measurementItem.Error == null ? string.Empty : measurementItem.Error.Name;
        var itemErrorText = measurementItem.Error == null ? string.Empty : measurementItem.Error.Text;

        decimal? scaledValue = null;
        int? scaledDigits = null;
        decimal? unscaledValue = null;
        int? unscaledDigits = null;

        // Digits are copied only when a value exists. An item without a scaled value still gets an
        // entry, with null value and digits but its unit kept, so both lists stay aligned by
        // index.
        if (measurementItem.ScaledValue.Value.HasValue)
        {
          scaledValue = measurementItem.ScaledValue.Value;
          scaledDigits = measurementItem.ScaledValue.Digits;
        }
        if (measurementItem.UnscaledValue.Value.HasValue)
        {
          unscaledValue = measurementItem.UnscaledValue.Value;
          unscaledDigits = measurementItem.UnscaledValue.Digits;
        }

        // The trailing metadata argument is always null here; per-item metadata is never filled.
        scaledValues.Add(new MeasurementValue(measurementItem.Name,
                                              measurementItem.Key,
                                              measurementItem.ScaledValue.Unit,
                                              scaledValue,
                                              scaledDigits,
                                              new KeyValuePair<string, string>(itemErrorName,
                                                                               itemErrorText),
                                              data));

        unscaledValues.Add(new MeasurementValue(measurementItem.Name,
                                                measurementItem.Key,
                                                measurementItem.UnscaledValue.Unit,
                                                unscaledValue,
                                                unscaledDigits,
                                                new KeyValuePair<string, string>(itemErrorName,
                                                                                 itemErrorText),
                                                data));

        // Items whose waveform or its sample array is null produce no Waveform, so the waveforms
        // list can be shorter than the value lists.
        if (measurementItem.Waveform != null && measurementItem.Waveform.Samples != null)
        {
          waveforms.Add(CreateWaveform(measurementItem));
        }
      }

      // Template is kept for any SDK type value not matched below.
      var type = MeasurementType.Template;
      switch (measurement.Type)
      {
        case X2Sdk.Models.MeasurementType.Template:
          type = MeasurementType.Template;
          break;
        case X2Sdk.Models.MeasurementType.Progressed:
          type = MeasurementType.Progressed;
          break;
        case X2Sdk.Models.MeasurementType.Completed:
          type = MeasurementType.Completed;
          break;
      }

      // All three fallbacks depend on the same HasBaseUnitContext flag. Without a context, each
      // parse gets a new random session id, so two such measurements never share a session.
      var sessionIndex = measurement.HasBaseUnitContext ? measurement.BaseUnitContext.SessionIndex : 0;
      var sessionId = measurement.HasBaseUnitContext
                     ? measurement.BaseUnitContext.SessionId
                     : Guid.NewGuid().ToString();

      var sessionDate = measurement.HasBaseUnitContext
                      ? measurement.BaseUnitContext.SessionStartDate
                      : DateTime.Now;

      return new X2Measurement(measurement.Id,
                               sessionIndex,
                               type,
                               measurement.DateTime,
                               measurement.SensorKey,
                               measurement.SensorName,
                               new MeasurementContext(sessionId, sessionIndex.ToString(), sessionDate),
                               scaledValues,
                               unscaledValues,
                               waveforms,
                               metadata,
                               settings,
                               debugMetadata,
                               error,
                               false,
                               comment);
    }

    /// <summary>
    /// SensorKey becomes DetectorKey, and Keys is copied into a new list so later changes to the
    /// SDK list don't reach the layout.
    /// </summary>
    public static PanelLayout ParsePanelLayoutFromBaseUnit(this X2Sdk.Models.PanelLayout panelLayout)
    {
      return new PanelLayout
                 {
                   ColumnsPerRow = panelLayout.ColumnsPerRow,
                   DetectorKey = panelLayout.SensorKey,
                   FontScale = panelLayout.FontScale,
                   Keys = new List<string>(panelLayout.Keys),
                   Name = panelLayout.Name,
                 };
    }

    /// <summary>
    /// Construct metadata recursively, but extract comments from the metadata
    /// </summary>
    private static Metadata ConstructMetadataAndExtractComment(X2Sdk.Models.Metadata metadata, out string comment)
    {
      // A node under the notes key is not kept as metadata. Its text becomes the comment, its
      // children are ignored, and null is returned. If the root itself is the notes node, the
      // caller receives null metadata.
      comment = string.Empty;
      if (metadata.Key == X2MetaDataParser.X2NotesKey)
      {
        comment = metadata.Text;
        return null;
      }
      var theMetadata = new Metadata
                      {
                        Name = metadata.Name,
                        Text = metadata.Text,
                        Key = metadata.Key,
                      };

      if (!metadata.HasChildren)
        return theMetadata;
      
      // Child comments from any depth are joined with newlines into this node's comment, in child
      // order.
      foreach (var child in metadata.Children)
      {
        string childComment;
        var childMetadata = ConstructMetadataAndExtractComment(child, out childComment);
        if(!String.IsNullOrEmpty(childComment))
          comment = comment.ConcatStringsWithSeparator(childComment, Environment.NewLine);
        // Notes children come back as null and are left out of Data.
        if(childMetadata != null)
          theMetadata.Data.Add(childMetadata);      
      }
      return theMetadata;
    }

    private static List<KeyValuePair<string, string>> ConvertNamedString(IEnumerable<NamedString> namedStrings)
    {
      var stringPairs = new List<KeyValuePair<string, string>>();
      foreach (var namedString in namedStrings)
      {
        // A null text becomes an empty string so consumers can read Value without a null check.
        stringPairs.Add(new KeyValuePair<string, string>(namedString.Name, namedString.Text ?? string.Empty));
      }
      return stringPairs;
    }

    private static Waveform CreateWaveform(MeasurementItem measurementItem)
    {
      // The time axis is built from the sample index rather than read from the source. Each entry
      // is 1000·i divided by the sample rate, so with a rate of 500, sample 3 gets 6.
      var assumedTime = new float[measurementItem.Waveform.Samples.Length];
      var hasNaNOrInfinity = false;
      for (var i = 0; i < measurementItem.Waveform.Samples.Length; i++)
      {
        // A single NaN or infinite sample sets the flag for the whole waveform. The loop still
        // fills every time entry.
        if (float.IsInfinity(measurementItem.Waveform.Samples[i]) ||
            float.IsNaN(measurementItem.Waveform.Samples[i]))
          hasNaNOrInfinity = true;
        assumedTime[i] = (1000 * i) / measurementItem.Waveform.SampleRate;
      }
      // The waveform uses the scaled value's digit count, and 4 when there is no scaled value or
      // it has no digits.
      var digits = measurementItem.ScaledValue.Value.HasValue
                     ? measurementItem.ScaledValue.Digits ?? 4
                     : 4;
      return new Waveform(measurementItem.Waveform.Unit,
                          measurementItem.Key,
                          measurementItem.Name,
                          measurementItem.Waveform.SampleRate,
                          assumedTime,
                          measurementItem.Waveform.Samples,
                          digits,
                          measurementItem.Waveform.TimeOrigin,
                          hasNaNOrInfinity);
    }
  }
}
