using System;
using System.Collections.Generic;

namespace X2Sdk.Models
{
    /// <summary>
    /// A measurement of one sensor, pushed by the base unit or read from a stored session.
    /// </summary>
    public class Measurement
    {
        public string Id { get; internal set; }
        public DateTime DateTime { get; internal set; }
        public string SensorKey { get; internal set; }
        public string SensorName { get; internal set; }
        public MeasurementType Type { get; internal set; }
        /// <summary>Null when the measurement has no error.</summary>
        public NamedString Error { get; internal set; }
        public Metadata Metadata { get; internal set; }
        public Metadata DebugMetadata { get; internal set; }
        public IEnumerable<NamedString> Settings { get; internal set; }
        public IEnumerable<MeasurementItem> Items { get; internal set; }
        /// <summary>Null when the measurement belongs to no base unit session.</summary>
        public BaseUnitContext BaseUnitContext { get; internal set; }

        public bool HasBaseUnitContext
        {
            get { return BaseUnitContext != null; }
        }
    }
}
