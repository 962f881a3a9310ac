using System;
using System.IO;
using System.Runtime.Remoting.Messaging;
using X2Sdk.Constants;
using X2Sdk.Models;
using X2Sdk.Connections;
using X2Sdk.Interfaces;
using X2Sdk.Translators;

using System.Xml.Serialization;

namespace X2Sdk.Devices
{
    /// <summary>
    /// Represents a sensor device, i.e the running X2 instance of a sensor type.
    /// </summary>
    public class SurveySensor : Sensor
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>SurveyModeChangedArgs SurveyModeChanged</summary>
        public event Action<SurveyModeChangedArgs> SurveyModeChanged;

        /// <summary>
        /// IsFromBu is true when the mode came from a surveymode file pushed by the base unit.
        /// Local writes in this class raise no SurveyModeChanged.
        /// </summary>
        public class SurveyModeChangedArgs
        {
            /// <summary>SurveyMode SurveyMode</summary>
            public SurveyMode SurveyMode { get; private set; }
            /// <summary>bool IsFromBu</summary>
            public bool IsFromBu { get; private set; }

            public SurveyModeChangedArgs(SurveyMode surveyMode, bool isFromBu)
            {
                SurveyMode = surveyMode;
                IsFromBu = isFromBu;
            }
        }

        /// <summary>SurveyScale SurveyScaleChanged</summary>
        public event Action<SurveyScale> SurveyScaleChanged;

        private SurveyMode surveyMode;
        /// <summary>Gets the surveyMode</summary>
        public SurveyMode SurveyMode
        {
            get { return surveyMode; }
        }

        private SurveyScale surveyScale;
        /// <summary>Gets the surveyScale</summary>
        public SurveyScale SurveyScale
        {
            get { return surveyScale; }
            // SurveyScaleChanged is raised on every assignment, even when the value is equal.
            internal set 
            { 
                surveyScale = value;
                if (SurveyScaleChanged != null)
                {
                    SurveyScaleChanged(value);
                }
            }
        }

        private readonly SurveyModeTranslator surveyModeTranslator = new SurveyModeTranslator();

        /// <summary>
        /// Creates a new Sensor object.
        /// </summary>
        /// <param name="connection">Connection used to communicate with the hardware.</param>
        /// <param name="key">The sensor key.</param>
        /// <param name="name">The sensor name.</param>
        /// <param name="type">The sensor type.</param>
        /// <param name="status">The sensor status.</param>
        internal SurveySensor(ISdkConnection connection, string key, string name, SensorType type, SensorStatus status)
            : base(connection, key, name, type, status)
        {
            // If this read fails, SurveyMode stays null, and every recording and zero command
            // returns false until the base unit pushes a surveymode file.
            try
            {
                surveyMode = surveyModeTranslator.ReadBytes(connection.ReadFile(VirtualFilesConstants.SurveyModeFileName));
            }
            catch (Exception e)
            {
                log.Info("Could not fetch initial surveymode.xml from base unit (may not be supported on old base unit): " + e.Message);
            }
        }

        internal void SetSurveyModeFromBaseUnit(SurveyMode mode)
        {
            surveyMode = mode;
            if (SurveyModeChanged != null)
            {
                SurveyModeChanged(new SurveyModeChangedArgs(surveyMode, true));
            }
        }

        internal bool StartRecording()
        {
            return StartOrStopRecording(false);
        }

        internal bool StopRecording()
        {
            return StartOrStopRecording(true);
        }

        /// <summary>
        /// The parameter is true for stop. Example: Manual/Idle allows a start and sends
        /// Manual/Measuring; Manual/Measuring allows a stop and sends Manual/Idle.
        /// </summary>
        private bool StartOrStopRecording(bool stopRecording)
        {
            if (SurveyMode == null)
            {
                return false;
            }

            // Only the Manual and ZeroAdjust trig modes accept a start or stop.
            if (SurveyMode.TrigMode != SurveyTrigMode.Manual
                && SurveyMode.TrigMode != SurveyTrigMode.ZeroAdjust)
            {
                return false;
            }

            // A start is refused while Measuring and a stop while Idle; any other state passes
            // both checks.
            if (SurveyMode.State == SurveyState.Idle && stopRecording)
            {
                return false;
            }
            else if (SurveyMode.State == SurveyState.Measuring && stopRecording == false)
            {
                return false;
            }

            // .. Start/End survey measurement
            SurveyMode mode = new SurveyMode(
                SurveyMode.TrigMode,
                stopRecording ? SurveyState.Idle : SurveyState.Measuring);

            try
            {
                // The cached mode changes only after a successful write. On failure it stays as
                // before and the error is rethrown as IOException.
                connection.WriteFile(VirtualFilesConstants.SurveyModeFileName, surveyModeTranslator.WriteBytes(mode), null, 1500);
                surveyMode = mode;
            }
            catch (Exception e)
            {
                throw new IOException(
                    String.Format("{0} failed", stopRecording ? "StopRecording" : "StartRecording"), e);
            }

            return true;
        }

        internal bool ZeroAdjustSurvey()
        {
            return ZeroAdjustOrResetSurvey(false);
        }

        internal bool ZeroResetSurvey()
        {
            return ZeroAdjustOrResetSurvey(true);
        }

        private bool ZeroAdjustOrResetSurvey(bool reset)
        {
            // fail if the surveymode.xml change fails. This should only fail if not connected.
            // fail if there is no mas sensor that is in state Ready.

            // Fail if the Survey meter would race with measuring (zero adjust and reset can only be done while in Idle). 

            if (SurveyMode == null)
            {
                return false;
            }

            // Zero commands are refused while Measuring.
            if (SurveyMode.State == SurveyState.Measuring) return false;

            // .. Zero adjust or zero reset the survey
            SurveyMode mode = new SurveyMode(
                reset ? SurveyTrigMode.ZeroReset : SurveyTrigMode.ZeroAdjust,
                SurveyState.Measuring);

            try
            {
                // After a zero adjust the cached mode is ZeroAdjust/Measuring. A further zero
                // command or StartRecording then returns false until the base unit pushes a new
                // mode, while StopRecording is still allowed.
                connection.WriteFile(VirtualFilesConstants.SurveyModeFileName, surveyModeTranslator.WriteBytes(mode), null, 1500);

                // Note: not resetting current mode for zero reset, since we cannot be sure the other end will Idle after it
                if (!reset)
                {
                    surveyMode = mode;
                }
            }
            catch (Exception e)
            {
                throw new IOException(
                    String.Format("Writing Zero {0} message failed", reset ? "Reset" : "Adjust"), e);
            }

            return true;
        }
    }
}
