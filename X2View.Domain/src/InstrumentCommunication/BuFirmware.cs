/*
 * Describes a base-unit firmware with a name, a version code, a version name and an optional PC
 * interface generation, and compares two descriptions by value.
 */
using System;

namespace X2View.Domain.InstrumentCommunication
{
    public class BuFirmware
    {
        public string Name { get; private set; }
        public string VersionCode { get; private set; }
        public string VersionName { get; private set; }
        public int? PcInterfaceGeneration { get; private set; }

        /// <summary>
        /// The three strings must not be null, which Equals and GetHashCode depend on; the
        /// interface generation may be absent.
        /// </summary>
        public BuFirmware(string name, string versionCode, string versionName, int? pcInterfaceGeneration = null)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (versionCode == null)
            {
                throw new ArgumentNullException("versionCode");
            }
            if (versionName == null)
            {
                throw new ArgumentNullException("versionName");
            }

            Name = name;
            VersionCode = versionCode;
            VersionName = versionName;
            PcInterfaceGeneration = pcInterfaceGeneration;
        }

        /// <summary>
        /// Equal only to another BuFirmware with the same name, version code and version name,
        /// compared by ordinal string equality, and the same interface generation; two absent
        /// generations count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            BuFirmware firmware = obj as BuFirmware;

            if (firmware == null)
            {
                return false;
            }

            bool nameMatch = Name.Equals(firmware.Name);
            bool versionCodeMatch = VersionCode.Equals(firmware.VersionCode);
            bool versionNameMatch = VersionName.Equals(firmware.VersionName);
            bool pcInterfaceGenerationMatch = PcInterfaceGeneration == firmware.PcInterfaceGeneration;

            return nameMatch && versionCodeMatch && versionNameMatch && pcInterfaceGenerationMatch;
        }

        /// <summary>
        /// Hashes only the name and version code, a subset of what Equals compares, so equal
        /// objects still get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode() ^ VersionCode.GetHashCode();
        }
    }
}
