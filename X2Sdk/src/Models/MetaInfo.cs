using System.Collections.ObjectModel;

namespace X2Sdk.Models
{
    /// <summary>
    /// The entries of a meta file (identity.xml, firmware.xml, apk.xml); each file fills its own list.
    /// </summary>
    public class MetaInfo
    {
        public ReadOnlyCollection<Identity> Identities { get; internal set; }
        public ReadOnlyCollection<Firmware> Firmwares { get; internal set; }
        public ReadOnlyCollection<Apk> Apks { get; internal set; }
    }
}
