/*
 * Mutable pair of session id and measurement id, both settable after construction and stored
 * without validation.
 */
namespace X2View.Domain.Session
{
    public sealed class MeasurementIdentifyer
    {
        public string MeasurementId { get; set; }
        public string SessionId { get; set; }

        public MeasurementIdentifyer(string sessionId, string measurementId)
        {
            SessionId = sessionId;
            MeasurementId = measurementId;
        }
    }
}
