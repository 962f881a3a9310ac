namespace X2View.Domain.InstrumentCommunication
{
    using System.ComponentModel;
    using System.Drawing;
    using X2View.Domain.Utilities;

    /// <summary>
    /// General information about instrument
    /// </summary>
    public sealed class InstrumentStatus : INotifyPropertyChanged
    {
        /// <summary>
        /// The name of concrete instrument
        /// </summary>
        private string name;

        /// <summary>
        /// The icon of concrete instrument
        /// </summary>
        private Image instrumentIcon;

        /// <summary>
        /// The state of instrument (e.g. idle, measurement)
        /// </summary>
        private InstrumentStates instrumentState;

        /// <summary>
        /// The connection type of the instrument (e.g. serial, network)
        /// </summary>
        private ConnectionType connectionType;

        /// <summary>
        /// The unique key of that instrument
        /// </summary>
        private string key;

        /// <summary>
        /// Gets or sets the icon of the instrument.
        /// </summary>
        /// <value>
        /// The probee icon.
        /// </value>
        public Image InstrumentIcon
        {
            get
            {
                return this.instrumentIcon;
            }

            set
            {
                this.instrumentIcon = value;
                this.OnPropertyChanged("InstrumentIcon");
            }
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public InstrumentStates InstrumentState
        {
            get
            {
                return this.instrumentState;
            }

            set
            {
                // The field is assigned before the connection kind is reset, so handlers of the
                // ConnectionType notification already read the new state.
                this.instrumentState = value;
                // Losing the connection clears the connection kind, and listeners get
                // ConnectionType before InstrumentState. Other states leave the connection kind as
                // it was.
                if (value == InstrumentStates.Disconnected)
                {
                    this.ConnectionType = ConnectionType.None;
                }

                // This raises the notification on every assignment, even when the value is
                // unchanged.
                this.OnPropertyChanged("InstrumentState");
            }
        }

        /// <summary>
        /// Assigns only when the state differs, so repeated reports of the same state raise no
        /// notifications and do not reset the connection kind again.
        /// </summary>
        public void SetInstrumentStateIgnoreSame(InstrumentStates state)
        {
            if (state == this.InstrumentState)
            {
                return;
            }

            this.InstrumentState = state;
        }

        /// <summary>
        /// Gets or sets the type of the connection.
        /// </summary>
        /// <value>
        /// The type of the connection.
        /// </value>
        public ConnectionType ConnectionType
        {
            get
            {
                return this.connectionType;
            }

            set
            {
                this.connectionType = value;
                this.OnPropertyChanged("ConnectionType");
            }
        }

        /// <summary>
        /// Gets or sets the key of instrument.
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
        /// Gets or sets the name of instrument.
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
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private void OnPropertyChanged(string propertyName)
        {
            // Passes the handler list as read at this moment; every setter in this class notifies
            // through the shared helper.
            PropertyChangedHelper.Instance.OnPropertyChanged(this, propertyName, this.PropertyChanged);
        }
    }
}
