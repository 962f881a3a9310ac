using System;

namespace X2Sdk.Models
{
    /// <summary>
    /// The base unit session a measurement belongs to.
    /// </summary>
    public class BaseUnitContext
    {
        public int SessionIndex { get; internal set; }
        public string SessionId { get; internal set; }
        public DateTime SessionStartDate { get; internal set; }
    }
}
