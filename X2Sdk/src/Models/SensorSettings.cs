/*
 * Holds one sensor's settings as a single ordered list that mixes the three setting kinds, and
 * offers typed views and key lookups over that list. Each view filters the list again on every
 * read, so a Value changed through any view changes the same object that
 * SensorSettingsTranslator.WriteBytes later walks in list order.
 */
using System.Collections.Generic;
using System.Linq;

namespace X2Sdk.Models
{
    /// <summary>
    /// The settings of one sensor. Change the Value of a setting and assign the whole object to
    /// BaseUnit.SensorSettings to write it.
    /// </summary>
    public class SensorSettings
    {
        public string SensorKey { get; internal set; }

        /// <summary>All settings in the base unit's order.</summary>
        internal IList<ISettingBase> Settings { get; set; }

        public IEnumerable<string> Keys
        {
            get { return Settings.Select(s => s.Key); }
        }

        public IEnumerable<BooleanSetting> BooleanSettings
        {
            // OfType keeps only the items whose runtime type matches and drops the others; for
            // example, the list [Boolean a, Range b, Boolean c] yields a, c.
            get { return Settings.OfType<BooleanSetting>(); }
        }

        public IEnumerable<EnumSetting> EnumSettings
        {
            get { return Settings.OfType<EnumSetting>(); }
        }

        public IEnumerable<RangeSetting> RangeSettings
        {
            get { return Settings.OfType<RangeSetting>(); }
        }

        public bool HasBooleanSetting(string key)
        {
            return BooleanSettings.Any(s => s.Key == key);
        }

        public BooleanSetting BooleanSetting(string key)
        {
            // First throws InvalidOperationException when no setting of this kind has the key, so
            // call HasBooleanSetting first. If a key is repeated, the first match in list order
            // wins; the Enum and Range lookups below behave the same way.
            return BooleanSettings.First(s => s.Key == key);
        }

        public bool HasEnumSetting(string key)
        {
            return EnumSettings.Any(s => s.Key == key);
        }

        public EnumSetting EnumSetting(string key)
        {
            return EnumSettings.First(s => s.Key == key);
        }

        public bool HasRangeSetting(string key)
        {
            return RangeSettings.Any(s => s.Key == key);
        }

        public RangeSetting RangeSetting(string key)
        {
            return RangeSettings.First(s => s.Key == key);
        }
    }
}
