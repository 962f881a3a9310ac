namespace X2Sdk.Models
{
    /// <summary>
    /// The firmware of the base unit.
    /// </summary>
    public class Firmware
    {
        public string Name { get; internal set; }
        public string VersionCode { get; internal set; }
        public string VersionName { get; internal set; }
        /// <summary>Null when the firmware does not tell, see <see cref="Constants.InterfaceGeneration"/>.</summary>
        public int? PcInterfaceGeneration { get; internal set; }
    }
}
