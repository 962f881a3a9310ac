/*
 * Static helpers that tell whether an instrument controller is connected, and to which base unit,
 * by matching the serial number that follows the dash in a base-unit name.
 */
using System;

namespace X2View.Domain.InstrumentCommunication
{
    public class ConnectionHelper
    {
        /// <summary>
        /// Returns the trimmed text after the first '–'; for example "X2 – 123456" gives "123456".
        /// Null or empty names give "----", and names with no such dash give "????".
        /// </summary>
        public static string ExtractSerialNoFromBaseUnitName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "----";
            }

            int index = name.IndexOf("–", StringComparison.Ordinal) + 1;

            if (index <= 0)
            {
                return "????";
            }

            return name.Substring(index).Trim();
        }

        public static bool IsConnected(IInstrumentController instrumentController)
        {
            return instrumentController.InstrumentStatus != null &&
                   instrumentController.InstrumentStatus.InstrumentState == InstrumentStates.Connected;
        }

        /// <summary>
        /// Compares the extracted serial with the identity's serial number by exact string
        /// equality; false when the controller is not connected or has no identity.
        /// </summary>
        public static bool IsConnectedTo(string buName, IInstrumentController instrumentController)
        {
            if (!IsConnected(instrumentController))
            {
                return false;
            }

            string serial = ExtractSerialNoFromBaseUnitName(buName);

            if (instrumentController.InstrumentIdentity == null)
            {
                return false;
            }

            return serial.Equals(instrumentController.InstrumentIdentity.SerialNumber);
        }
    }
}
