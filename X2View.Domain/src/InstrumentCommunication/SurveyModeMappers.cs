/*
 * Converts X2Sdk survey types into this domain's own types. MapSurveyModeChangedArgs passes the
 * SDK mode to MapSurveyMode and copies the flag unchanged. MapSurveyMode maps the trigger mode and
 * state through two switches. The using supplies IdentityNotMappedException, which is thrown for
 * any unmatched value.
 */
using System.Security.Principal;

namespace X2View.Domain.InstrumentCommunication
{
    public static class SurveyModeMappers
    {
        public static SurveyModeChangedArgs MapSurveyModeChangedArgs(this X2Sdk.Devices.SurveySensor.SurveyModeChangedArgs sdkSurveyModeChangedArgs)
        {
            return new SurveyModeChangedArgs(MapSurveyMode(sdkSurveyModeChangedArgs.SurveyMode), sdkSurveyModeChangedArgs.IsFromBu);
        }

        public static SurveyMode MapSurveyMode(this X2Sdk.Models.SurveyMode sdkSurveyMode)
        {
            return new SurveyMode(MapTrigMode(sdkSurveyMode.TrigMode), MapSurveyState(sdkSurveyMode.State));
        }

        /// <summary>
        /// Only Idle and Measuring have a domain match. Any other SDK state throws instead of
        /// falling back to a default, and the message names the value.
        /// </summary>
        public static SurveyState MapSurveyState(X2Sdk.Models.SurveyState surveyState)
        {
            switch (surveyState)
            {
                case X2Sdk.Models.SurveyState.Idle: return SurveyState.Idle;
                case X2Sdk.Models.SurveyState.Measuring: return SurveyState.Measuring;
                default: throw new IdentityNotMappedException("SurveyState " + surveyState + " could not be mapped.");
            }
        }

        /// <summary>
        /// Maps Auto, Manual, ZeroAdjust and ZeroReset one to one by name. Any other value throws.
        /// </summary>
        public static SurveyTrigMode MapTrigMode(X2Sdk.Models.SurveyTrigMode surveyTrigMode)
        {
            switch (surveyTrigMode)
            {
                case X2Sdk.Models.SurveyTrigMode.Auto: return SurveyTrigMode.Auto;
                case X2Sdk.Models.SurveyTrigMode.Manual: return SurveyTrigMode.Manual;
                case X2Sdk.Models.SurveyTrigMode.ZeroAdjust: return SurveyTrigMode.ZeroAdjust;
                case X2Sdk.Models.SurveyTrigMode.ZeroReset: return SurveyTrigMode.ZeroReset;
                default: throw new IdentityNotMappedException("SurveyTrigMode " + surveyTrigMode + " could not be mapped.");
            }
        }
    }
}
