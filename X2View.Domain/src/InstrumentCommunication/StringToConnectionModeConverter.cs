/*
 * Reads a stored mode name: only the exact, case-sensitive text of ConnectionMode.Ethernet gives
 * Ethernet, and anything else, including null, gives Normal.
 */
namespace X2View.Domain.InstrumentCommunication
{
    public class StringToConnectionModeConverter
    {
        public static ConnectionMode ToMode(string mode)
        {
            if (mode == ConnectionMode.Ethernet.ToString())
            {
                return ConnectionMode.Ethernet;
            }

            return ConnectionMode.Normal;
        }
    }
}
