/*
 * X2Measurement holds one measurement: identity, values, waveforms, metadata, settings and error,
 * which are fixed at construction, plus a comment, a tag and a focus flag that can change. The
 * constructor keeps the passed lists and metadata by reference, so the properties hand out those
 * same objects. Changing the comment or tag marks the session dirty only for Completed
 * measurements, and change notices go through a shared helper. Equality compares Id, comment and
 * tag. The string indexer looks up a scaled value by key and clears that value when an error name
 * is present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using X2View.Domain.Utilities;

namespace X2View.Domain.Session
{
    public sealed class X2Measurement :
            IMeasurement,
            INotifyPropertyChanged
    {
        private string comment;
        private bool tagged;

        private readonly string id;
        private readonly int number;
        private readonly MeasurementType type;
        private readonly DateTime date;
        private readonly List<MeasurementValue> scaledValues;
        private readonly List<MeasurementValue> unscaledValues;
        private readonly string errorName;
        private readonly string errorValue;
        private readonly string detectorKey;
        private readonly string detectorName;
        private readonly List<Waveform> waveforms;
        private readonly Metadata debugMetadata;
        private readonly Metadata metadata;
        private readonly List<KeyValuePair<string, string>> settings;
        private readonly MeasurementContext measurementContext;
        private bool focused;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Comment
        {
            get { return this.comment; }
            set
            {
                // The early return needs a non-null current comment, so setting null over null
                // still goes on. The change notice is raised for HasComment, not Comment.
                if ((this.comment != null) && this.comment.Equals(value))
                    return;
                this.comment = value;
                // For types other than Completed the new comment is stored, but the session is not
                // marked dirty and no notice is raised.
                if (!this.type.Equals(MeasurementType.Completed))
                    return;
                X2SessionController.SessionDirty = true;
                this.OnPropertyChanged("HasComment");
            }
        }

        public bool Tagged
        {
            get { return this.tagged; }
            set
            {
                // There is no equality check, so every set raises "Tagged", even with an unchanged
                // value. The notice comes before the type check, so all types raise it, but only
                // Completed ones mark the session dirty.
                this.tagged = value;
                this.OnPropertyChanged("Tagged");
                if (!this.type.Equals(MeasurementType.Completed))
                    return;
                X2SessionController.SessionDirty = true;
            }
        }

        public bool Focused
        {
            get { return this.focused; }
            set
            {
                // Focus is view state only: it never marks the session dirty.
                this.focused = value;
                this.OnPropertyChanged("Focused");
            }
        }

        public string Id
        {
            get { return this.id; }
        }

        public int Number
        {
            // The constructor's zero-based index is shown one-based, so index 0 gives Number 1.
            get { return this.number + 1; }
        }

        public MeasurementType Type
        {
            get { return this.type; }
        }

        public DateTime DateTime
        {
            get { return this.date; }
        }

        public List<MeasurementValue> ScaledValues
        {
            get { return this.scaledValues; }
        }

        public List<MeasurementValue> UnscaledValues
        {
            get { return this.unscaledValues; }
        }

        public string ErrorName
        {
            get { return this.errorName; }
        }

        public string ErrorValue
        {
            get { return this.errorValue; }
        }

        public string DisplayError
        {
            get
            {
                // A name "E1" with value "x" gives "E1: x", a value alone gives "x", and both null
                // or empty give null rather than an empty string.
                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrEmpty(this.ErrorName))
                {
                    sb.Append(this.ErrorName);
                }
                if (!string.IsNullOrEmpty(this.ErrorValue))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(": ");
                    }

                    sb.Append(this.ErrorValue);
                }
                return sb.Length <= 0 ? null : sb.ToString();
            }
        }

        public string DetectorKey
        {
            get { return this.detectorKey; }
        }

        public string DetectorName
        {
            get { return this.detectorName; }
        }

        public List<Waveform> Waveforms
        {
            get { return this.waveforms; }
        }

        public Metadata DebugMetadata
        {
            get { return this.debugMetadata; }
        }

        public Metadata Metadata
        {
            get { return this.metadata; }
        }

        public List<KeyValuePair<string, string>> Settings
        {
            get { return this.settings; }
        }

        public MeasurementContext MeasurementContext
        {
            get { return this.measurementContext; }
        }

        public bool HasComment
        {
            // A null comment and an empty comment both count as no comment.
            get { return !string.IsNullOrEmpty(this.Comment); }
        }

        public X2Measurement(string id, int index, MeasurementType type, DateTime dateTime,
                string detectorKey, string detectorName,
                MeasurementContext context,
                List<MeasurementValue> scaledValues, List<MeasurementValue> unscaledValues,
                List<Waveform> waveforms,
                Metadata metadata, List<KeyValuePair<string, string>> settings,
                Metadata debugMetadata, KeyValuePair<string, string> error,
                bool tagged, string comment)
        {
            // The index is stored as is, and Number adds one to it on read.
            this.id = id;
            this.number = index;
            this.type = type;
            this.date = dateTime;
            this.scaledValues = scaledValues;
            this.unscaledValues = unscaledValues;
            this.waveforms = waveforms;
            this.detectorKey = detectorKey;
            this.detectorName = detectorName;
            this.debugMetadata = debugMetadata;
            this.metadata = metadata;
            this.settings = settings;
            // A default KeyValuePair gives a null name and value, so DisplayError is null and the
            // indexer leaves values alone.
            this.errorName = error.Key;
            this.errorValue = error.Value;
            this.measurementContext = context;
            this.tagged = tagged;
            this.comment = comment;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is X2Measurement measurement))
                return false;
            // Number, type and values are not compared, so two objects with the same Id are
            // unequal whenever their comment or tag differ.
            return measurement.Id.Equals(this.Id) &&
                   string.Equals(measurement.comment, this.Comment) &&
                   measurement.tagged.Equals(this.Tagged);
        }

        public override int GetHashCode()
        {
            // Only Id and Number feed the hash, and neither changes after construction, so the
            // hash stays the same when the comment or tag change.
            return this.Id.GetHashCode() ^ this.Number.GetHashCode();
        }

        public MeasurementValue this[string key]
        {
            get
            {
                foreach (MeasurementValue scaledValue in this.ScaledValues)
                {
                    // Keys are matched with ordinal Equals against the first match in list order.
                    // A null key throws here, and an unknown key returns null.
                    if (key.Equals(scaledValue.Key))
                    {
                        // This checks only for null, so an empty ErrorName also clears the value,
                        // unlike DisplayError, which skips empty strings. The change is made on
                        // the list's own object, so ScaledValues shows the cleared value
                        // afterwards.
                        if (this.ErrorName != null)
                        {
                            scaledValue.Value = new Decimal?();
                        }
                        return scaledValue;
                    }
                }
                return null;

            }
        }

        private void OnPropertyChanged(string name)
        {
            // The event's current handler is passed in, and the helper raises it with this object
            // as the sender.
            PropertyChangedHelper.Instance.OnPropertyChanged(this, name, this.PropertyChanged);
        }

        public override string ToString()
        {
            // The raw zero-based field is printed here, so the text shows one less than Number.
            return string.Format("{0}: {1}, {2}, '{3}'", this.number, this.type, this.date, this.detectorKey);
        }
    }
}
