/*
 * Decides from a session id, a session controller and a file's list of measurements whether a row
 * is enabled. It returns false only when the session holds at least one measurement with that id
 * and exactly as many as the file lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using X2View.Domain.Session;

namespace X2View.GUI.Converters
{
    public sealed class SessionIdToEnabledRowConverter : IMultiValueConverter
    {
        private IEnumerable<IMeasurement> importedMeasurements;

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The values must arrive in this order: the id string, the controller, then a List of
            // identifiers; other types throw on the cast.
            string sessionId = (string)values[0];
            ISessionController sessionController = (ISessionController)values[1];
            // Stored in a field so the counter below reads the same session; the instance holds
            // the last session controller's measurements between calls.
            importedMeasurements = sessionController.Session.Measurements;

            List<MeasurementIdentifyer> allMeasurementsOfFile = (List<MeasurementIdentifyer>)values[2];

            int importedMeasurementsOfSession = CountImportedMeasurementsOfSession(sessionId);
            // For example, 3 measurements with this id and 3 listed gives false; 0 and 0 gives
            // true, as do 2 and 3.
            if (importedMeasurementsOfSession > 0 && importedMeasurementsOfSession == allMeasurementsOfFile.Count)
            {
                return false;
            }
            return true;
        }

        private int CountImportedMeasurementsOfSession(string sessionId)
        {
            int count = 0;
            foreach (IMeasurement item in importedMeasurements)
            {
                string measSessionId = item.MeasurementContext.SessionId;
                // Equals is called on each measurement's own id, so a null id there throws, and
                // the comparison is case-sensitive.
                if (measSessionId.Equals(sessionId))
                    count++;
            }
            return count;
        }
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
