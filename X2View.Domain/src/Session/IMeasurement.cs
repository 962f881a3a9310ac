/*
 * Describes one measurement as the domain reads it: its identity, number, type and time, scaled
 * and unscaled values, waveforms, detector, metadata, settings and error details. Tagged, Comment
 * and Focused are the only properties callers may set.
 */
using System;
using System.Collections.Generic;

namespace X2View.Domain.Session
{
    public interface IMeasurement
    {
        bool Tagged { get; set; }
        string Comment { get; set; }
        int Number { get; }
        string Id { get; }
        MeasurementType Type { get; }
        string ErrorName { get; }
        string ErrorValue { get; }
        string DisplayError { get; }
        DateTime DateTime { get; }
        List<MeasurementValue> ScaledValues{ get; }
        List<MeasurementValue> UnscaledValues { get; }
        string DetectorKey { get; }
        string DetectorName { get; }
        List<Waveform> Waveforms { get; }
        Metadata DebugMetadata { get; }
        Metadata Metadata { get; }
        List<KeyValuePair<string,string>> Settings { get; }
        MeasurementContext MeasurementContext { get; }
        bool Focused { get; set; }
    }
}
