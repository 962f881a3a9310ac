namespace X2Sdk.Constants
{
    /// <summary>
    /// The string values are meant to match the item keys of a measurement, which BaseUnit uses as
    /// the keys of UnitsKeyValue. Several values differ from the constant names: KeyTime is
    /// "ExposureTime", KeyMa is "TubeCurrent" and KeyMas is "TubeMas". KeyMas here is not
    /// DeviceConstants.KeyMas, which is the sensor key "Mas". Changing a value breaks lookups of
    /// that item by key.
    /// </summary>
    public class MeasurementConstants
    {
        /// <summary>
        /// Dose in displayUnit e.g mGy
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyDose = "Dose";

        /// <summary>
        /// Dose Rate in displayUnit e.g mGy/s
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyDoseRate = "DoseRate";

        /// <summary>
        /// Dose Rate Peak in displayUnit e.g mGy/s 
        /// </summary>
        public const string KeyDoseRatePeak = "DoseRatePeak";

        /// <summary>
        /// Dose Per Pulse in displayUnit e.g mGy
        /// </summary>
        public const string KeyDosePerPulse = "DosePerPulse";

        /// <summary>
        /// Dose Length Product in displayUnit e.g cGy*cm
        /// </summary>
        public const string KeyDoseLengthProduct = "DoseLengthProduct";

        /// <summary>
        /// Pulses in displayUnit e.g mGy
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyPulses = "Pulses";
            
        /// <summary>
        /// Pulse frequency in displayUnit e.g Pls/s in Hz
        /// </summary>
        public const string KeyPulseRate = "PulseRate";

        /// <summary>
        /// Exposure Time in displayUnit e.g seconds
        /// example: 0:09.345 -> "9 345 ms"
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyTime = "ExposureTime";

        /// <summary>
        /// Tube voltage in displayUnit e.g 83.3 kVp
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyKvp = "Kvp";

        /// <summary>
        /// Tube voltage in displayUnit e.g 1.826 mmAl
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyHvl = "Hvl";

        /// <summary>
        /// Tf in displayUnit e.g kV-eVrms
        /// </summary>
        public const string KeyTf = "Tf";

        /// <summary>
        /// Milliamperage during preheat (cathode), exposure, and postheat in displayUnit e.g mA
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyMa = "TubeCurrent";

        /// <summary>
        /// mAs in displayUnit e.g mA
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyMas = "TubeMas";

        /// <summary>
        /// mAs per pulse in displayUnit e.g mA
        /// </summary>
        public const string KeyMasPerPulse = "TubeMasPerPulse";

        /// <summary>
        /// Luminance in displayUnit e.g cd/m^2
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyLuminance = "Luminance";

        /// <summary>
        /// Illuminance in displayUnit e.g lx
        /// Received in Measurement.xml file
        /// </summary>
        public const string KeyIlluminance = "Illuminance";
    }
}
