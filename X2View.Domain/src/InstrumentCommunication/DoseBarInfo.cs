/*
 * Dose bar reading with a peak, a current level and a saturation flag, all set once at
 * construction.
 */
namespace X2View.Domain.InstrumentCommunication
{
    public class DoseBarInfo
    {
        public float Peak { get; private set; }
        public float Level { get; private set; }
        public bool Saturated { get; private set; }

        public DoseBarInfo(float peak, float level, bool saturated)
        {
            Peak = peak;
            Level = level;
            Saturated = saturated;
        }
    }
}
