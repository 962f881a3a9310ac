/*
 * Lets the user pick sessions stored on an instrument by day and import their measurements into
 * the current session. The constructor reads the instrument's session list once and subscribes to
 * the controller's task completion. It then sets SelectedDay to today, which fills ActiveDates and
 * the day's session list. The view's selection is copied into SelectedSessions, leaving out fully
 * imported sessions. Both get commands build a list of measurement identifiers not yet imported,
 * pass it to RetrieveMeasurements and show a progress window. When the controller reports a
 * finished task, the handler unsubscribes and raises ImportCompleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using X2View.Domain.InstrumentCommunication;
using X2View.Domain.Session;
using X2View.Domain.Utilities;
using X2View.GUI.Utilities;
using X2View.Language;

namespace X2View.GUI.ViewModels {
    public sealed class MeasurementBrowserViewModel : ViewModelBase {
        /// <summary>
        /// Raised only from the first TaskCompleted the instrument controller reports after
        /// construction, because the handler removes itself before raising it.
        /// </summary>
        public event EventHandler ImportCompleted;

        public IInstrumentController InstrumentController { get; set; }
        public ISessionController SessionController { get; set; }

        /// <summary>
        /// Sessions chosen in the view that still lack at least one Completed measurement; rebuilt
        /// on each selection change and read by the selected-import command.
        /// </summary>
        public List<SimpleSession> SelectedSessions { get; set; }

        public ICommand SelectedMeasurementsChanged { get; set; }
        public ICommand GetSelectedMeasurementsCommand { get; set; }
        public ICommand GetAllMeasurementsCommand { get; set; }

        private DateTime selectedDay;
        /// <summary>
        /// Pairs of session id (key) and session start time (value), read once in the constructor;
        /// when null, every list update shows the disconnect message instead.
        /// </summary>
        private readonly ReadOnlyCollection<KeyValuePair<string, DateTime>> availableMeasurementSeries;

        public ObservableCollection<DateTime> ActiveDates { get; set; }
        public ObservableCollection<SimpleSession> CurrentDayMeasurementsSeries { get; set; }

        public DateTime SelectedDay {
            get {
                return selectedDay;
            }
            set {
                selectedDay = value;

                OnPropertyChanged("SelectedDay");
                // Any assignment rebuilds both collections, so setting the same day again also
                // reloads that day's sessions from the instrument.
                UpdateMeasurementList();
            }
        }

        public MeasurementBrowserViewModel(IInstrumentController instrumentController,
                                           ISessionController sessionController) {
            InstrumentController = instrumentController;
            SessionController = sessionController;

            SelectedSessions = new List<SimpleSession>();
            ActiveDates = new ObservableCollection<DateTime>();

            ((IThreadHandler)InstrumentController).TaskCompleted += InstrumentControllerOnTaskCompleted;

            // Must be read before SelectedDay is set below, because the setter's
            // UpdateMeasurementList walks this list.
            availableMeasurementSeries = InstrumentController.GetSessionList();

            CurrentDayMeasurementsSeries = new ObservableCollection<SimpleSession>();

            GetSelectedMeasurementsCommand = new RelayCommand(GetSelectedMeasurementsExecute, GetSelectedMeasurementsCanExecute);

            GetAllMeasurementsCommand = new RelayCommand(GetAllMeasurementsExecute, GetAllMeasurementsCanExecute);

            SelectedMeasurementsChanged = new RelayCommand(SelectionChanged);

            // Set after both collections and the session list exist, since the setter clears
            // CurrentDayMeasurementsSeries and ActiveDates and refills them at once.
            SelectedDay = DateTime.Now.Date;

            InstrumentController.InstrumentStatus.PropertyChanged += InstrumentStatusOnPropertyChanged;
        }

        /// <summary>
        /// Rebuilds SelectedSessions from the view's selected items, dropping sessions whose
        /// measurements are all imported. When only imported sessions are chosen, the list is empty
        /// and the selected-import command is disabled.
        /// </summary>
        private void SelectionChanged(object selectedMeasurements) {
            SelectedSessions.Clear();

            foreach (SimpleSession simpleSession in ((System.Collections.IEnumerable)selectedMeasurements)) {
                if (IsSessionImported(simpleSession))
                    continue;

                SelectedSessions.Add(simpleSession);
            }
        }

        private bool IsSessionImported(SimpleSession session) {
            var totalAmountOfMeasurements = session.MeasurementIds.Count;
            var importedAmountOfMeasurements = CountImportedMeasurementOf(session);

            // Uses >= rather than ==, so a session with no measurement ids counts as imported (0
            // >= 0). With 3 ids and 3 imported Completed records, the session is imported.
            return importedAmountOfMeasurements >= totalAmountOfMeasurements;
        }

        /// <summary>
        /// Counts Completed records in the current session whose context session id equals this
        /// session's id. Two Completed records and one of another type with that id give 2.
        /// </summary>
        private int CountImportedMeasurementOf(SimpleSession session) {
            int importedAmount = 0;
            ObservableCollection<IMeasurement> importedMeasurements = SessionController.Session.Measurements;
            foreach (var measurement in importedMeasurements) {
                // Only Completed records are counted; other types carrying the same session id do
                // not add to the total.
                if (measurement.Type != MeasurementType.Completed) continue;

                string measurementSessionId = measurement.MeasurementContext.SessionId;

                if (measurementSessionId.Equals(session.Id))
                    importedAmount++;
            }

            return importedAmount;
        }

        /// <summary>
        /// Unlike IsSessionImported, a record of any type with the session id counts here, so a
        /// single imported measurement marks the whole session as added for the import-all command.
        /// </summary>
        private bool SessionAlreadyAdded(SimpleSession session) {
            foreach (var measurement in SessionController.Session.Measurements) {
                if (!measurement.MeasurementContext.SessionId.Equals(session.Id))
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Any change of instrument status cancels a running task and raises a change notification
        /// named InstrumentDisconnected for the view.
        /// </summary>
        private void InstrumentStatusOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs) {
            if (((IThreadHandler)InstrumentController).Busy)
                ((IThreadHandler)InstrumentController).Cancel();

            OnPropertyChanged("InstrumentDisconnected");
        }

        /// <summary>
        /// Every stored session adds its full start DateTime to ActiveDates, so two sessions on one
        /// day at different times both appear. Only sessions starting within the selected day are
        /// fetched. An IOException shows the disconnect message and stops, leaving the list partly
        /// filled.
        /// </summary>
        private void UpdateMeasurementList() {
            CurrentDayMeasurementsSeries.Clear();
            ActiveDates.Clear();

            if (availableMeasurementSeries == null) {
                DialogManager.ShowCustomMessageBox(Strings.Error_BU_DisconnectedDuringTransfer);
                return;
            }

            foreach (var sessionIdAndStart in availableMeasurementSeries) {
                var date = sessionIdAndStart.Value;
                if (!ActiveDates.Contains(date))
                    ActiveDates.Add(date);

                if (!InInterval(date))
                    continue;

                try {
                    var session = InstrumentController.GetSession(sessionIdAndStart.Key);
                    if (session == null)
                        continue;

                    CurrentDayMeasurementsSeries.Add(session);
                }
                catch (IOException) {
                    DialogManager.ShowCustomMessageBox(Strings.Error_BU_DisconnectedDuringTransfer);
                    return;
                }
            }
        }

        /// <summary>
        /// Unsubscribing first means a later task completion does not raise ImportCompleted again
        /// for this instance.
        /// </summary>
        private void InstrumentControllerOnTaskCompleted() {
            ((IThreadHandler) InstrumentController).TaskCompleted -= InstrumentControllerOnTaskCompleted;
            ImportCompleted(this, new EventArgs());
        }

        /// <summary>
        /// Half-open range from SelectedDay up to but not including SelectedDay plus 24 hours: a
        /// start at 23:59 of the selected day is inside, one at 00:00 of the next day is not.
        /// </summary>
        private bool InInterval(DateTime startDate) {
            return startDate.Ticks >= SelectedDay.Ticks
                && startDate.Ticks <  SelectedDay.AddHours(24).Ticks;
        }

        /// <summary>
        /// Requests only identifiers without a Completed record, then opens the progress window for
        /// the import.
        /// </summary>
        private void GetSelectedMeasurementsExecute(object obj) {
            if (CancelToLetUserDisconnectSensor()) return;

            var measurements = GetUnimportedMeasurements();
           
            InstrumentController.RetrieveMeasurements(measurements);
            ProgressManager.Show(Application.Current.MainWindow, Strings.ProgressManager_ImportingFromBU, true, true);
        }

        private bool CancelToLetUserDisconnectSensor() {
            return false;
        }

        /// <summary>
        /// Sessions are taken in start-date order and each session's ids in their stored order. For
        /// a session with ids 1, 2 and 3, where 2 already has a Completed record, the result is 1
        /// and 3.
        /// </summary>
        private List<MeasurementIdentifyer> GetUnimportedMeasurements() {
            var measurements = new List<MeasurementIdentifyer>();
            var sortedSelectedSessions = SortSessions(SelectedSessions);
            var alreadyImportedMeasurements = SessionController.Session.Measurements;
            foreach (var selectedSession in sortedSelectedSessions) {
                foreach (var measurementId in selectedSession.MeasurementIds) {
                    // Only a Completed record with the same id counts as already imported.
                    IMeasurement sameAlreadyImportedMeasurment = alreadyImportedMeasurements.FirstOrDefault(
                        x => x.Id == measurementId.MeasurementId && x.Type == MeasurementType.Completed);

                    if (sameAlreadyImportedMeasurment == null)
                        measurements.Add(measurementId);
                }
            }

            return measurements;
        }

        /// <summary>
        /// LINQ orderby is a stable sort, so sessions with equal StartDate keep their selection
        /// order; ToList evaluates the query once.
        /// </summary>
        private static IEnumerable<SimpleSession> SortSessions(IEnumerable<SimpleSession> list) {
	        var sortedSessions =
	            from SimpleSession session in list
	            orderby session.StartDate
	            select session;
	        return sortedSessions.ToList();
	    }

		private bool GetSelectedMeasurementsCanExecute(object obj) {
			return SelectedSessions.Any();
		}

        /// <summary>
        /// Fetches each listed session again and skips it if it is gone, starts outside the day, or
        /// has any record in the current session. The ids of all remaining sessions are then
        /// requested in a single call. An IOException shows the message and returns before anything
        /// is requested.
        /// </summary>
        private void GetAllMeasurementsExecute(object obj) {
            if (CancelToLetUserDisconnectSensor()) return;

            var measurementIDs = new List<MeasurementIdentifyer>();

            foreach (var session in CurrentDayMeasurementsSeries) {
                try {
                    var simpleSession = InstrumentController.GetSession(session.Id);
                    var sessionMissingOrOutsideDay = simpleSession == null || !InInterval(simpleSession.StartDate);
                    var alreadyImportedSession = !sessionMissingOrOutsideDay && SessionAlreadyAdded(simpleSession);
                    if (sessionMissingOrOutsideDay || alreadyImportedSession)
                        continue;

                    measurementIDs.AddRange(simpleSession.MeasurementIds);
                }
                catch (IOException) {
                    DialogManager.ShowCustomMessageBox(Strings.Error_BU_DisconnectedDuringTransfer);
                    return;
                }
            }

            InstrumentController.RetrieveMeasurements(measurementIDs);
            ProgressManager.Show(Application.Current.MainWindow, Strings.ProgressManager_ImportingFromBU, true, true);
        }

        /// <summary>
        /// True while at least one listed session has no record at all in the current session;
        /// false for a day with no sessions.
        /// </summary>
        private bool GetAllMeasurementsCanExecute(object obj) {
            foreach (var session in CurrentDayMeasurementsSeries) {
                if (!SessionAlreadyAdded(session)) return true;
            }

            return false;
        }
    }
}
