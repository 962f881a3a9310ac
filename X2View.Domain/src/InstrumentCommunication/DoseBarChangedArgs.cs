/*
 * Event payload carrying one DoseBarInfo reading, set once at construction.
 */
namespace X2View.Domain.InstrumentCommunication
{
    public class DoseBarChangedArgs
    {
        public DoseBarInfo BarInfo { get; private set; }

        public DoseBarChangedArgs(DoseBarInfo barInfo)
        {
            BarInfo = barInfo;
        }
    }
}
