/*
 * Keys for named measurement values and paths of the virtual files exchanged with a base unit.
 * Paths containing {0} and {1} are composite format templates.
 */
namespace X2View.Domain.InstrumentCommunication
{
    public static class Constants
    {
        public const string KeyDoseRate = "Dose rate";
        public const string KeyDoseRatePeak = "Peak dose rate";
        public const string KeymA = "mA";

        /// <summary>
        /// Update check document and the path of the update archive on the unit.
        /// </summary>
        public const string BuUpdateCheckVirtualFileName = "/update/check.xml";
        public const string BuUpdateFileName = "/file/mnt/sdcard/update.zip";

        public const string BaseUnitSettingsVirtualFileName = "/settings/baseunitsettings.xml";
        public const string ProbeSettingsVirtualFileName = "/settings/probesettings.xml";

        public const string BuVersionVirtualFileName = "/version/buversion.xml";
        public const string MeasurementEventVirtualFileName = "/measurement/measurement.xml";

        public const string MeasurementSessionListVirtualFileName = "/sessions/list.xml";
        public const string MeasurementSessionVirtualFileName = "/sessions/{0}/list.xml"; //0: SessionPath,
        public const string SessionMeasurementVirtualFileName = "/sessions/{0}/{1}.xml"; //0: Session path, 1: timestamp

        public const string PanelLayoutVirtualFileName = "/layouts/{0}/{1}.xml";
        public const string ProbeStateVirtualFileName = "/probestate/probestate.xml";

        public const string CrashLogsVirtualFileName = "/logs/logs.zip";
        public const string LogcatVirtualFileName = "/logs/logcat.txt";

        public const string MetaListVirtualFileName = "/meta/list.xml";
        public const string StoreMeasurementFileName = "/measurement/store";
        /// <summary>
        /// Meta templates take a component name in {0}; with BaseUnit filled in,
        /// IdentityVirtualFileName gives /meta/BaseUnit/identity.xml.
        /// </summary>
        public const string MetaInfoVirtualFileName = "/meta/{0}/{1}";
        public const string IconPngVirtualFileName = "/icons/{0}.png";
        public const string IdentityVirtualFileName = "/meta/{0}/identity.xml";
        public const string FirmwareVirtualFileName = "/meta/{0}/firmware.xml";
        public const string ApkInfoVirtualFileName = "/meta/{0}/apk.xml";
        public const string ApkInfoBaseUnitVirtualFileName = "/meta/BaseUnit/apk.xml";
        public const string AdjustmentVirtualFileName = "/meta/{0}/adjustment.xml";
        
        public const string MasApkVirtualFileName = "/mas/apk";
        public const string MasFirmwareVirtualFileName = "/mas/firmware";

        /// <summary>
        /// A command addressed as a virtual file name; the text after the space is part of the
        /// constant.
        /// </summary>
        public const string CommandRestartVirtualFileName = "/command/set_x2_restart please";
        public const string WipeVirtualFileName = "/update/wipe";

        /// <summary>
        /// The identity, APK and firmware meta files of the base unit, the same paths the templates
        /// above give with BaseUnit as {0}.
        /// </summary>
        public static string[] MetaFilesForOnline = new[]
        {
            "/meta/BaseUnit/identity.xml", 
            "/meta/BaseUnit/apk.xml", 
            "/meta/BaseUnit/firmware.xml" 
        };
    }
}
