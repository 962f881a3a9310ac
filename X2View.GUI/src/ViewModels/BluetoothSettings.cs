/*
 * Stores one remembered Bluetooth base unit as an address and name pair in the application
 * settings, and checks whether a given or stored pair is valid. Save writes only when both values
 * pass validation and differ from the stored pair. Forget clears both values to empty strings.
 * Addr and Name read straight from settings, and IsBlank and IsSaved compare against them.
 */
#region Using Directives

using System.Text.RegularExpressions;

#endregion

namespace X2View.GUI.ViewModels
{
    internal static class BluetoothSettings
    {
        #region Constants

        /// <summary>
        /// A name must begin with this exact text, and the separator is an en dash rather than a
        /// hyphen.
        /// </summary>
        private const string baseunitPrefix = @"X2 Base Unit – ";
        private const string settingsAddr   = @"BluetoothBaseUnitAddr";
        private const string settingsName   = @"BluetoothBaseUnitName";

        #endregion

        #region Properties

        public static string Addr
        {
            get
            {
                return (string)X2View.GUI.Properties.Settings.Default[settingsAddr];
            }
        }

        public static string Name
        {
            get
            {
                return (string)X2View.GUI.Properties.Settings.Default[settingsName];
            }
        }

        #endregion

        #region Methods

        public static void Save(string addr, string name)
        {
            // Invalid pairs are dropped silently, and an identical pair skips the disk write.
            if (!IsValid(addr, name)) return;
            if (IsSaved(addr, name)) return;

            X2View.GUI.Properties.Settings.Default[settingsAddr] = addr;
            X2View.GUI.Properties.Settings.Default[settingsName] = name;

            X2View.GUI.Properties.Settings.Default.Save();
        }

        public static void Forget()
        {
            X2View.GUI.Properties.Settings.Default[settingsAddr] = string.Empty;
            X2View.GUI.Properties.Settings.Default[settingsName] = string.Empty;

            X2View.GUI.Properties.Settings.Default.Save();
        }

        private static bool IsValid(string addr, string name)
        {
            return IsValidAddr(addr) && IsValidName(name);
        }

        public static bool IsValidAddr(string addr)
        {
            return !string.IsNullOrEmpty(addr) && IsAddr(addr);
        }

        public static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && IsName(name);
        }

        public static bool IsAddr(string input)
        {
            // Matches six hex pairs split by colons or hyphens, which may be mixed as in
            // "00:1a-2B:3c:4D:5e", or twelve bare hex digits.
            Regex regex = new Regex(@"^([0-9A-Fa-f]{2}[:-]){5}([0-9A-Fa-f]{2})$|^[0-9A-Fa-f]{12}$");
            return regex.IsMatch(input);
        }

        public static bool IsName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName)) return false;
            return deviceName.StartsWith(baseunitPrefix);
        }

        public static bool IsBlank()
        {
            // A stored pair that is empty or malformed counts as blank, so it is blank after
            // Forget.
            return !IsValid(Addr, Name);
        }

        public static bool IsSaved(string addr, string name)
        {
            if (!IsValid(addr, name)) return false;
            // Ordinal, case-sensitive match, so "001A2B3C4D5E" differs from a stored
            // "00:1A:2B:3C:4D:5E" and gets saved again.
            return addr.Equals(Addr) && name.Equals(Name);
        }

        #endregion
    }
}
