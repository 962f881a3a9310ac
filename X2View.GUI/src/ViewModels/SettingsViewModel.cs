using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Input;
using OfficeApplication.MSExcel;
using X2View.Domain.InstrumentCommunication;
using X2View.GUI.Properties;
using X2View.GUI.Utilities;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The settings window: the program's languages and settings, and the connected probe's
    /// settings.
    /// </summary>
    public sealed class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Display name, as stored in Settings.Language, to culture name. English only, as the
        /// language resources hold.
        /// </summary>
        public static readonly IDictionary<string, string> Languages = new Dictionary<string, string>
        {
            { "English", "en-US" }
        };

        private readonly IInstrumentController instrumentController;
        private ProbeSettings probeSettings;

        public SettingsViewModel(IInstrumentController instrumentController)
        {
            this.instrumentController = instrumentController;
            instrumentController.PropertyChanged += InstrumentControllerOnPropertyChanged;
            SaveCommand = new RelayCommand(param => Save());
        }

        public ICommand SaveCommand { get; private set; }

        /// <summary>
        /// The general settings, edited in place and stored by Save; closing the window reloads
        /// them.
        /// </summary>
        public bool Sound
        {
            get { return Settings.Default.Sound; }
            set { Settings.Default.Sound = value; }
        }

        public string ExcelStartCell
        {
            get { return Settings.Default.ExcelStartCell; }
            set { Settings.Default.ExcelStartCell = value; }
        }

        public string Language
        {
            get { return Settings.Default.Language; }
            set { Settings.Default.Language = value; }
        }

        public IEnumerable<string> LanguageNames
        {
            get { return Languages.Keys; }
        }

        public event Action ProbeConnectedAndReady;
        public event Action SettingsSaved;

        public bool Dirty { get; set; }

        /// <summary>
        /// The probe settings, read from the base unit with GetProbeSettings once a probe is
        /// connected and kept while that probe stays, so the controls edit the objects that Save
        /// sends; null while there is no probe.
        /// </summary>
        public ProbeSettings ProbeSettings
        {
            get
            {
                if (probeSettings == null && instrumentController.ProbeStatus.Count > 0)
                    probeSettings = instrumentController.GetProbeSettings();
                return probeSettings;
            }
        }

        /// <summary>
        /// The probe setting with this key; the setting controls bind "[key].Name".
        /// </summary>
        public KeyAndName this[string key]
        {
            get { return ProbeSettings == null ? null : ProbeSettings.Items.FirstOrDefault(x => x.Key == key); }
        }

        /// <summary>
        /// Sends the probe settings to the base unit and stores the program's settings.
        /// </summary>
        public void Save()
        {
            if (ProbeSettings != null)
                instrumentController.SetProbeSettings(ProbeSettings);
            Properties.Settings.Default.Save();
            SpreadsheetWrapper.ExportStartCell = ExcelStartCell;
            Dirty = false;
            if (SettingsSaved != null)
                SettingsSaved();
        }

        private void InstrumentControllerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "ProbeStatus")
                return;
            // The settings of a probe that has left are read again for the next one.
            if (probeSettings != null && instrumentController.ProbeStatus.All(x => x.Key != probeSettings.ProbeKey))
                probeSettings = null;
            if (ProbeSettings == null)
                return;
            OnPropertyChanged("ProbeSettings");
            if (ProbeConnectedAndReady != null)
                ProbeConnectedAndReady();
        }

        /// <summary>
        /// Deletes a user settings file that cannot be read, so the defaults apply. It opens the
        /// file by itself, because reading Settings.Default would fail for good on a broken file.
        /// </summary>
        public static void DeleteCorruptedUserConfigFile()
        {
            try
            {
                ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            }
            catch (ConfigurationErrorsException exception)
            {
                if (!string.IsNullOrEmpty(exception.Filename) && File.Exists(exception.Filename))
                    File.Delete(exception.Filename);
            }
        }
    }
}
