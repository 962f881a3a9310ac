using System.Collections.Generic;
using System.ComponentModel;
using X2View.Domain.Session;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The waveforms of the selected measurement, and the significant digits of each by series
    /// title.
    /// </summary>
    public sealed class ChartViewModel : ViewModelBase
    {
        private readonly ISessionController sessionController;

        public ChartViewModel(ISessionController sessionController)
        {
            this.sessionController = sessionController;
            Waveforms = new List<Waveform>();
            SignificantDigits = new Dictionary<string, int>();
            sessionController.PropertyChanged += SessionControllerOnPropertyChanged;
        }

        public IList<Waveform> Waveforms { get; private set; }
        public IDictionary<string, int> SignificantDigits { get; private set; }

        /// <summary>
        /// The series title of a waveform, e.g. "Dose rate [µSv/h]"; the selection statistics read
        /// the unit from it.
        /// </summary>
        public static string GetTitle(Waveform waveform)
        {
            return waveform.Label + " [" + waveform.Unit + "]";
        }

        private void SessionControllerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "SelectedMeasurement")
                return;

            var measurement = sessionController.SelectedMeasurement;
            Waveforms = measurement == null || measurement.Waveforms == null ? new List<Waveform>() : measurement.Waveforms;
            SignificantDigits = new Dictionary<string, int>();
            foreach (var waveform in Waveforms)
                SignificantDigits[GetTitle(waveform)] = waveform.SignificantDigits;
            OnPropertyChanged("Waveforms");
        }
    }
}
