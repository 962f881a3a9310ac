using System;
using System.Collections.Generic;

namespace X2View.Domain.Session
{
    /// <summary>
    /// Container of all info related to a measurement/recording
    /// </summary>
    public class SimpleSession
    {
        public string Id { get; set; }

        public string SensorKey { get; set; }
        public string SensorName { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime StopDate { get; set; }

        /// <summary>
        /// References to measurements by session and measurement id.
        /// </summary>
        public List<MeasurementIdentifyer> MeasurementIds { get; set; }
    }
}
