namespace X2View.Domain.InstrumentCommunication
{
    using System.ComponentModel;
    using System.Drawing;
    using X2Sdk.Devices;
    using X2Sdk.Models;
    using X2View.Domain.Utilities;

    /// <summary>
    ///  This class encapsulates status of the probe(sensor).
    /// </summary>
    public sealed class ProbeStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// The state of probe
        /// </summary>
        private ProbeState state;

        /// <summary>
        /// The type of probe (Continuous or Intermittent)
        /// </summary>
        private ProbeType type;

        /// <summary>
        /// The key
        /// </summary>
        private string key;

        /// <summary>
        /// The name
        /// </summary>
        private string name;

        /// <summary>
        /// The probe settings
        /// </summary>
        private ProbeSettings probeSettings;

        /// <summary>
        /// The probe icon
        /// </summary>
        private Image probeIcon;

        /// <summary>
        /// Gets or sets the type of the probe.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public ProbeType Type
        {
            get
            {
                return this.type;
            }

            set
            {
                this.type = value;
                this.OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Gets or sets the icon of the probee.
        /// </summary>
        /// <value>
        /// The probee icon.
        /// </value>
        public Image ProbeIcon
        {
            get
            {
                return this.probeIcon;
            }

            set
            {
                this.probeIcon = value;
                this.OnPropertyChanged("ProbeIcon");
            }
        }

        /// <summary>
        /// Gets or sets the state of the probe.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public ProbeState State
        {
            get
            {
                return this.state;
            }

            set
            {
                this.state = value;
                this.OnPropertyChanged("State");
            }
        }

        /// <summary>
        /// Gets or sets the key of probe.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        public string Key
        {
            get
            {
                return this.key;
            }

            set
            {
                this.key = value;
                this.OnPropertyChanged("Key");
            }
        }

        /// <summary>
        /// Gets or sets the name of probe.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
                this.OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets or sets the probe settings.
        /// </summary>
        /// <value>
        /// The probe settings.
        /// </value>
        public ProbeSettings ProbeSettings
        {
            get
            {
                return this.probeSettings;
            }

            set
            {
                this.probeSettings = value;
                this.OnPropertyChanged("ProbeSettings");
            }
        }

        /// <summary>
        /// Removes the status information about probe.
        /// </summary>
        public void RemoveStatus()
        {
            // Clears identity and settings only; State, Type and ProbeIcon keep their last values.
            // Key is notified before Name, and each is notified even if already empty.
            this.Key = this.Name = string.Empty;
            this.ProbeSettings = null;
        }

        /// <summary>
        /// Updates the settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public void UpdateSettings(ProbeSettings settings)
        {
            // Same effect as assigning ProbeSettings, including a notification when the same
            // instance is passed again.
            this.ProbeSettings = settings;
        }

        /// <summary>
        /// Updates the status.
        /// </summary>
        /// <param name="sensor">The sensor.</param>
        public void UpdateStatus(Sensor sensor)
        {
            // Key and Name are copied before the status is read, so a failed sensor raises Name
            // twice: first with the sensor name, then with the fixed text. A null sensor throws
            // NullReferenceException here, before any property changes.
            this.Key = sensor.Key;
            this.Name = sensor.Name;
            // A status outside these four cases leaves State at its previous value.
            switch (sensor.Status)
            {
                case SensorStatus.Disconnected:
                    this.State = ProbeState.Disconnected;
                    break;
                case SensorStatus.Failed:
                    this.State = ProbeState.Failed;
                    // Replaces the sensor name for display only; Key still holds the sensor key.
                    this.Name = "Self test failed";
                    break;
                case SensorStatus.NotReady:
                    this.State = ProbeState.NotReady;
                    break;
                case SensorStatus.Ready:
                    this.State = ProbeState.Ready;
                    break;
            }

            // Every sensor type other than Continuous is shown as Intermittent.
            if (sensor.Type == SensorType.Continuous)
            {
                this.Type = ProbeType.Continuous;
            }
            else
            {
                this.Type = ProbeType.Intermittent;
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedHelper.Instance.OnPropertyChanged(this, propertyName, this.PropertyChanged);
        }

        /// <summary>
        /// Disconnected is the first member, so a new ProbeStatus reports Disconnected until a
        /// state is assigned.
        /// </summary>
        public enum ProbeState
        {
            Disconnected,
            Failed,
            NotReady,
            Ready
        }

        /// <summary>
        /// Intermittent is the first member, so Type reads Intermittent before the first update.
        /// </summary>
        public enum ProbeType
        {
            Intermittent,
            Continuous
        }
    }
}
