/*
 * Immutable data for a survey mode change: the new SurveyMode and the IsFromBu flag, both fixed at
 * construction.
 */
namespace X2View.Domain.InstrumentCommunication
{
    public class SurveyModeChangedArgs
    {
        public SurveyMode SurveyMode { get; private set; }
        public bool IsFromBu { get; private set; }

        public SurveyModeChangedArgs(SurveyMode surveyMode, bool isFromBu)
        {
            this.SurveyMode = surveyMode;
            this.IsFromBu = isFromBu;
        }
    }
}
