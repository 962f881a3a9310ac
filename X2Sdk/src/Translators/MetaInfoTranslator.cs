using System.Linq;
using X2Sdk.Models;

namespace X2Sdk.Translators
{
    /// <summary>
    /// Reads the meta files under /meta/BaseUnit (identity.xml, firmware.xml, apk.xml), shaped as
    /// their samples under stubs/BaseUnit/data. Each file fills the list of its own entries; the
    /// others stay empty.
    /// </summary>
    public class MetaInfoTranslator
    {
        public MetaInfo ReadBytes(byte[] data)
        {
            var root = XmlFile.Read(data, "Meta");
            return new MetaInfo
            {
                Identities = root.Elements("Identity").Select(e => new Identity
                {
                    Name = XmlFile.Attribute(e, "name"),
                    ArticleNumber = XmlFile.Attribute(e, "articleNumber"),
                    SerialNumber = XmlFile.Attribute(e, "serialNumber"),
                    UniqueId = XmlFile.Attribute(e, "uniqueId"),
                }).ToList().AsReadOnly(),
                Firmwares = root.Elements("Firmware").Select(e => new Firmware
                {
                    Name = XmlFile.Attribute(e, "name"),
                    VersionCode = XmlFile.Attribute(e, "versionCode"),
                    VersionName = XmlFile.Attribute(e, "versionName"),
                    PcInterfaceGeneration = XmlFile.OptionalInt(e, "pcInterfaceGeneration"),
                }).ToList().AsReadOnly(),
                Apks = root.Elements("Apk").Select(e => new Apk
                {
                    InterfaceGeneration = XmlFile.OptionalInt(e, "interfaceGeneration"),
                }).ToList().AsReadOnly(),
            };
        }
    }
}
