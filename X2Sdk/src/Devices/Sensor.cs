using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using X2Sdk.Constants;
using X2Sdk.Models;
using X2Sdk.Connections;
using X2Sdk.Interfaces;
using X2Sdk.Translators;

using System.Xml.Serialization;

namespace X2Sdk.Devices
{
    /// <summary>
    /// Represents a sensor device, i.e the running X2 instance of a sensor type.
    /// </summary>
    public class Sensor : INotifyPropertyChanged
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Event when the property gets a new value. Param is the property name.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Name of the changed property, for the <see cref="PropertyChangedEventArgs"/> in <see cref="PropertyChanged"/>.
        /// </summary>
        public const string SettingsPropertyName = "Settings";

        /// <summary>
        /// Name of the changed property, for the <see cref="PropertyChangedEventArgs"/> in <see cref="PropertyChanged"/>.
        /// </summary>
        public const string StatusPropertyName = "Status";

        /// <summary>
        /// Internal connection used to communicate with the hardware.
        /// </summary>
        protected ISdkConnection connection;
        
        /// <summary>
        /// Gets the sensor key, e.g "RfMas" for a merged Rf sensor (can be seen as one X2 instance)
        /// and "Mam" for the ordinary Mam sensor.
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Gets the sensor type, e.g continous or dose event.
        /// </summary>
        public SensorType Type { get; private set;  }

        /// <summary>
        /// Gets the sensor status, e.g whether it is ok or disconnected.
        /// </summary>
        public SensorStatus Status { get; private set;  }

        /// <summary>
        /// Gets the current sensor settings.
        /// Use the base unit member SensorSettings to write.
        /// </summary>
        public SensorSettings Settings { get; private set;  }

        /// <summary>
        /// Gets the name of the sensor, e.g "R area".
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the icon of the sensor
        /// </summary>
        public Bitmap Icon { get; private set; }

        /// <summary>
        /// Gets the panel layout of the sensor
        /// </summary>
        public PanelLayout PanelLayout { get; private set; }

        /// <summary>
        /// Creates a new Sensor object.
        /// </summary>
        /// <param name="connection">Connection used to communicate with the hardware.</param>
        /// <param name="key">The sensor key.</param>
        /// <param name="name">The sensor name.</param>
        /// <param name="type">The sensor type.</param>
        /// <param name="status">The sensor status.</param>
        internal Sensor(ISdkConnection connection, string key, string name, SensorType type, SensorStatus status)
        {
            // A null key or name is rejected, because BaseUnit matches sensors by Key and ToString
            // returns Name.
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            Key = key;
            Name = name;
            Type = type;
            Status = status;
            
            // Both reads go to the base unit and may throw, so a sensor whose icon or layout
            // cannot be read is never constructed. They take the connection parameter because the
            // field is assigned only afterwards.
            ReadIcon(connection);
            ReadPanelLayout(connection);
            this.connection = connection;
        }

        internal void UpdateSensorState(SensorState state)
        {
            // A key mismatch throws rather than updating the wrong sensor.
            if (Key != state.Key)
            {
                throw new ArgumentException(String.Format("State is for sensor key \"{0}\" and not \"{1}\" as expected.", state.Key, Key));
            }

            // An unchanged status raises no PropertyChanged.
            if (Status == state.Status)
            {
                return;
            }

            Status = state.Status;
            log.Debug("Status of {0} changed to {1}.", Name, Status);
            OnPropertyChanged(StatusPropertyName);
        }

        internal void UpdateSensorSettings(SensorSettings settings)
        {
            if (Key != settings.SensorKey)
            {
                throw new ArgumentException(String.Format("Settings is for sensor key \"{0}\" and not \"{1}\" as expected.", settings.SensorKey, Key));
            }

            // PropertyChanged is raised every time, even when the settings equal the previous
            // ones.
            Settings = settings;
            log.Debug("Updated settings of {0}.", Name);
            OnPropertyChanged(SettingsPropertyName);
        }

        private void ReadIcon(ISdkConnection connection)
        {
            // The stream is left open because Bitmap(Stream) requires it to stay open for the
            // bitmap's lifetime.
            MemoryStream stream = new MemoryStream(connection.ReadFile(string.Format(VirtualFilesConstants.IconsFileName, Key)));
            Icon = new Bitmap(stream);
        }

        private void ReadPanelLayout(ISdkConnection connection)
        {
            var panelLayoutTranslater = new PanelLayoutTranslator();
            string fileName = String.Format(VirtualFilesConstants.PanelLayoutAllVirtualFileName, Key);
            var panelLayoutBytes = connection.ReadFile(fileName);
            PanelLayout = panelLayoutTranslater.ReadBytes(panelLayoutBytes);
        }

        /// <summary>
        /// Raised on the thread that calls the update, with no marshalling to a UI thread.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Returns the sensor name.
        /// </summary>
        /// <returns>The sensor name.</returns>
        public override string ToString()
        {
            return Name;
        }
    }
}
