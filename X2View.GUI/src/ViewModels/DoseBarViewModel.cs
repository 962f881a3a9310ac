/*
 * Subscribes to the instrument's DoseBarChanged in the constructor, copies the three readings from
 * each event's BarInfo and raises PropertyChanged for each of them.
 */
using X2View.Domain.InstrumentCommunication;

namespace X2View.GUI.ViewModels
{
    /// <summary>
    /// The survey meter's dose bar: the last reading from the instrument's DoseBarChanged.
    /// </summary>
    public sealed class DoseBarViewModel : ViewModelBase
    {
        public DoseBarViewModel(IInstrumentController instrumentController)
        {
            instrumentController.DoseBarChanged += InstrumentControllerOnDoseBarChanged;
        }

        public float Peak { get; private set; }
        public float Level { get; private set; }
        public bool Saturated { get; private set; }

        private void InstrumentControllerOnDoseBarChanged(DoseBarChangedArgs args)
        {
            Peak = args.BarInfo.Peak;
            Level = args.BarInfo.Level;
            Saturated = args.BarInfo.Saturated;
            // The notices come after all three assignments, so a binding that reads any property
            // sees the complete new reading.
            OnPropertyChanged("Peak");
            OnPropertyChanged("Level");
            OnPropertyChanged("Saturated");
        }
    }
}
