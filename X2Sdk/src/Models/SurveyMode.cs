namespace X2Sdk.Models
{
    /// <summary>
    /// The trig mode and state of the survey meter.
    /// </summary>
    public class SurveyMode
    {
        public SurveyMode(SurveyTrigMode trigMode, SurveyState state)
        {
            TrigMode = trigMode;
            State = state;
        }

        public SurveyTrigMode TrigMode { get; private set; }
        public SurveyState State { get; private set; }
    }
}
