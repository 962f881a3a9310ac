namespace X2Sdk.Constants
{
    /// <summary>
    /// Class defining list of constant device keys.
    /// </summary>
    public class DeviceConstants
    {
        /// <summary>
        /// Single master sensor, for a single sensor mounted on a sensor base.
        /// </summary>
        public const string KeyMas = "Mas";

        /// <summary>
        /// Rf (1 or 2mA) sensor on the sensor base.
        /// </summary>
        public const string KeyRf = "Rf";

        /// <summary>
        /// Rf (1 or 2mA) sensor watch-chained to a Mas sensor on the sensor base.
        /// </summary>
        public const string KeyRfMas = "RfMas";

        /// <summary>
        /// Mam sensor on the sensor base.
        /// </summary>
        public const string KeyMam = "Mam";

        /// <summary>
        /// Mam sensor watch-chained to a Mas sensor on the sensor base.
        /// </summary>
        public const string KeyMamMas = "MamMas";

        /// <summary>
        /// Ct 180 (toshiba) sensor on the BU.
        /// </summary>
        public const string KeyCt = "Ct";

        /// <summary>
        /// Light sensor on the sensor base.
        /// </summary>
        public const string KeyLight = "Light";

        /// <summary>
        /// Survey meter sensor on the survey base.
        /// </summary>
        public const string KeySurvey = "Survey";

        /// <summary>
        /// Virtual Baseunit Sensor
        /// </summary>
        public const string KeyBaseUnit = "BaseUnit";
    }
}
