namespace X2Sdk.Constants
{
    /// <summary>
    /// Class defining virtual file names, they are virtual towards the windows file system,
    /// but are "hooked up" towards the base unit.
    /// </summary>
    public class VirtualFilesConstants
    {
        /// <summary>
        /// Virtual file name for the <see cref="BaseUnitUpdateCheck"/> model attribute.
        /// </summary>
        internal const string BuUpdateCheckVirtualFileName = "/update/check.xml";

        /// <summary>
        /// Virtual file name for the base unit update file.
        /// </summary>
        internal const string BuUpdateFileName = "/file/mnt/sdcard/update.zip";

        /// <summary>
        /// Virtual file name for BaseUnitSettings model attribute.
        /// Read: BaseUnitSettings.xml
        /// Write: Setting.xml
        /// </summary>
        internal const string BaseUnitSettingsVirtualFileName = "/settings/baseunitsettings.xml";

        /// <summary>
        /// Virtual file name for the sensor settings model attribute.
        /// </summary>
        public const string ProbeSettingsVirtualFileName = "/settings/probesettings.xml";

        /// <summary>
        /// Virtual file name for the BU version.
        /// </summary>
        internal const string BuVersionVirtualFileName = "/version/buversion.xml";

        /// <summary>
        /// Virtual file name for measurement files.
        /// </summary>
        public const string MeasurementEventVirtualFileName = "/measurement/measurement.xml";

        /// <summary>
        /// Virtual file name for the <see cref="MeasurementSessionList"/> model attribute.
        /// </summary>
        internal const string MeasurementSessionListVirtualFileName = "/sessions/list.xml";

        /// <summary>
        /// Virtual file name for the switch from/to Survey Base.
        /// </summary>
        internal const string SurveyModeFileName = "/settings/surveymode.xml";

        /// <summary>
        /// Virtual file name for Survey Scale.
        /// </summary>
        internal const string SurveyScaleFileName = "/measurement/surveyscale.xml";

        /// <summary>
        /// Virtual file name for the <see cref="MeasurementSession"/> model attribute.
        /// </summary>
        /// <example>
        /// Combine this constant with a string.Format using '{0}' placeholder for session id.
        /// </example>
        public const string MeasurementSessionVirtualFileName = "/sessions/{0}/list.xml";

        /// <summary>
        /// Virtual file name for the specific <see cref="Measurement"/> model attribute.
        /// </summary>
        /// <example>
        /// Combine this constant with a string.Format using '{0}' placeholder for session id,
        /// and '{1}' placeholder for measurement id.
        /// </example>
        public const string SessionMeasurementVirtualFileName = "/sessions/{0}/{1}.xml";

        /// <summary>
        /// Virtual file name for a specific <see cref="PanelLayout"/> model attribute.
        /// </summary>
        ///<example>
        /// Combine this constant with a string.Format using '{0}' placeholder for the sensor type,
        /// and '{1}' placeholder for the panel type.
        /// </example>
        internal const string PanelLayoutVirtualFileName = "/layouts/{0}/{1}.xml";
        
        /// <summary>
        /// Virtual file name for all <see cref="PanelLayout"/> model attributes.
        /// </summary>
        ///<example>
        /// Combine this constant with a string.Format using '{0}' placeholder for the sensor type.
        /// </example>
        internal const string PanelLayoutAllVirtualFileName = "/layouts/{0}/All.xml";

        /// <summary>
        /// Virtual file name for the probestate.
        /// </summary>
        public const string ProbeStateVirtualFileName = "/probestate/probestate.xml";
        
        /// <summary>
        /// Virtual file name for the crash logs.
        /// </summary>
        internal const string CrashLogsVirtualFileName = "/logs/logs.zip";

        /// <summary>
        /// Virtual file name for the logcat.
        /// </summary>
        internal const string LogcatVirtualFileName = "/logs/logcat.txt";

        /// <summary>
        /// Virtual file name for the base unit identity.
        /// </summary>
        internal const string IdentityFileName = "/meta/BaseUnit/identity.xml";

        /// <summary>
        /// Virtual file name for the base unit firmware.
        /// </summary>
        internal const string FirmwareFileName = "/meta/BaseUnit/firmware.xml";

        /// <summary>
        /// Virtual file name <see cref="Icon"/> model attribute that contains the image-data of the icon.
        /// </summary>
        /// <example>Use string.format with '{0}' being the sensor key such as <see cref="DeviceConstants.KeyMas"/>.</example>
        internal const string IconsFileName = "/icons/{0}.png";

        /// <summary>
        /// Virtual file name for the meta data list.
        /// </summary>
        public const string MetaListVirtualFileName = "/meta/list.xml";

        /// <summary>
        /// Virtual file name for the sesori store measurement file.
        /// </summary>
        public const string StoreMeasurementFileName = "/measurement/store";

        /// <summary>
        /// Virtual file name for the screenshot data.
        /// </summary>
        public const string ScreenShotFileName = "/screenshot.png";

        /// <summary>
        /// Virtual file name to receive/send remote keys.
        /// </summary>
        public const string RemoteFileName = "/remote.xml";
    }
}
