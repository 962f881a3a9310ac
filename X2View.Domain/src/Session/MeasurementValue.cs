using System.Collections.Generic;

namespace X2View.Domain.Session
{
    /// <summary>
    /// Measurement values are read from .x2 file and presented in grid in the user interface.
    /// </summary>
    public sealed class MeasurementValue
    {
        /// <summary>
        /// The unit of the measurement value e.g. mmHg
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// Label for value presented in user iterface
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Measurement keys are defined in the definition file
        /// PanelLayoutHandler.xml. These keys cannot be changed. They are used to
        /// filter out which value to present in user interface
        /// </summary>
        public string Key { get; set; }

        public decimal? Value { get; set; }

        public int? Digits { get; set; }

        /// <summary>
        /// Error code and text as a pair; a default pair has null key and value.
        /// </summary>
        public KeyValuePair<string, string> Error { get; set; }

        public Metadata Metadata { get; set; }

        public MeasurementValue(string label, string key, string unit, decimal? value, int? digits, KeyValuePair<string, string> error, Metadata metadata)
        {
            Unit = unit;
            Label = label;
            Key = key;
            Value = value;
            Digits = digits;
            Error = error;
            Metadata = metadata;
        }

        public MeasurementValue(string label, string key, string unit, decimal? value)
            : this(label, key, unit, value, null, new KeyValuePair<string, string>(), null)
        {
        }

        public override bool Equals(object obj)
        {
            var measurementValue = obj as MeasurementValue;
            if (measurementValue == null)
            {
                return false;
            }
            if (measurementValue.Metadata != null && Metadata == null)
            {
                return false;
            }
            if (Metadata != null && measurementValue.Metadata == null)
            {
                return false;
            }
            if (measurementValue.Metadata != null && Metadata != null && !measurementValue.Metadata.Equals(Metadata))
            {
                return false;
            }
            // Throws if Label, Unit or Key is null on the compared value.
            return measurementValue.Label.Equals(Label) && measurementValue.Unit.Equals(Unit) && measurementValue.Value.Equals(Value) &&
                   measurementValue.Key.Equals(Key) && measurementValue.Error.Equals(Error);
        }

        /// <summary>
        /// Check if the value is belonging to the panel layout
        /// i.e. if the layout specifies a key that is equal to this value's key, the measurement value returns true.
        /// 
        /// Keys used in a panel layout are specified in the PanelLayoutHandler.XML
        /// </summary>
        /// <param name="panelLayoutKey"></param>
        /// <returns></returns>
        public bool IsBelongingToPanelLayoutKey(string panelLayoutKey)
        {
            if (panelLayoutKey == null)
            {
                return false;
            }
            // Combined layout keys such as "A|B" match when any part equals this value's Key.
            foreach (var key in panelLayoutKey.Split('|'))
            {
                if (key == Key)
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Value may be null; a null nullable hashes to 0, while null Unit, Label or Key
            // throws.
            return Unit.GetHashCode() ^ Label.GetHashCode() ^ Value.GetHashCode() ^ Key.GetHashCode();
        }

        public string DisplayInGrid()
        {
            return string.Format("{0}{1}", Value, Unit);
        }
    }
}
