/*
 * Immutable holder pairing a session's id and index strings with its start date. The constructor
 * stores the three values as given, with no checks, and read-only properties expose them.
 */
using System;

namespace X2View.Domain.Session
{
    public sealed class MeasurementContext
    {
        /// <summary>
        /// Readonly fields, set once in the constructor, keep every instance unchanged after
        /// creation.
        /// </summary>
        private readonly string sessionId;
        private readonly string sessionIndex;
        private readonly DateTime sessionStartDate;

        public string SessionId
        {
            get { return sessionId; }
        }
        
        public string SessionIndex
        {
            get { return sessionIndex; }
        }
        public DateTime SessionStartDate
        {
            get { return sessionStartDate; }
        }

        public MeasurementContext(string sessionId, string sessionIndex, DateTime sessionStartDate)
        {
            this.sessionId = sessionId;
            this.sessionIndex = sessionIndex;
            this.sessionStartDate = sessionStartDate;
        }

    }

    
    

}
