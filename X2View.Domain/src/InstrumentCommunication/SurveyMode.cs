/*
 * Immutable pair of a survey trigger mode and a survey state, both set by the constructor.
 */
namespace X2View.Domain.InstrumentCommunication
{
    public class SurveyMode
    {
        public SurveyTrigMode TrigMode { get; private set; }
        public SurveyState State { get; private set; }

        public SurveyMode(SurveyTrigMode trigMode, SurveyState state)
        {
            this.TrigMode = trigMode;
            this.State = state;
        }
    }
}
