using System;
using System.Collections.Generic;

namespace X2Sdk.Models
{
    /// <summary>
    /// A session stored on the base unit and the ids of its measurements.
    /// </summary>
    public class MeasurementSession
    {
        public string Id { get; internal set; }
        public DateTime StartDate { get; internal set; }
        public DateTime StopDate { get; internal set; }
        public string SensorKey { get; internal set; }
        public string SensorName { get; internal set; }
        public IEnumerable<string> Measurements { get; internal set; }
    }
}
