/*
 * Holds the one open Session and the user's current selection in it, and keeps bound views
 * informed through PropertyChanged and a static dirty flag with its own event. Measurements arrive
 * by three paths: AddMeasurement for single instrument or replayed results,
 * AddBaseUnitMeasurements for a batch merged and sorted into the session, and
 * AddSessionMeasurementsOneByOneWithProgress for a loaded file, fed in after
 * StartNewSession(Session, string) has reset state and copied layouts and icons. Several entry
 * points check the Dispatcher and, when called from another thread, requeue themselves on it with
 * BeginInvoke. Selecting a measurement pulls in its metadata, comment and matching panel layout,
 * and moves the Focused mark from the old measurement to the new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using X2View.Domain.ExcelConnection;
namespace X2View.Domain.Session
{
    public sealed class X2SessionController : ISessionController, INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so the dirty state and its listeners are shared by every controller instance;
        /// raised on every assignment to SessionDirty, even when the value does not change.
        /// </summary>
        public static event Action SessionDirtyChanged;
        /// <summary>
        /// Raised only for live measurements passed to AddMeasurement, after they are stored and
        /// possibly selected.
        /// </summary>
        public event Action<IMeasurement> MeasurementReceivedFromInstrument;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Assigned only in the constructor, so StartNewSession clears and refills this same
        /// Session object rather than replacing it.
        /// </summary>
        public Session Session { get; private set; }
        public string FileName { get; internal set; }
        /// <summary>
        /// When false, AddMeasurement drops incoming measurements; the flag is checked before the
        /// dispatcher hop and again when the queued call runs.
        /// </summary>
        public bool IsListeningToBaseUnitMeasurements { get; set; }        

        /// <summary>
        /// False for no session, no measurement list or an empty one; otherwise true only when the
        /// final measurement in list order is Completed, whatever the earlier ones are.
        /// </summary>
        public bool IsLastMeasurementComplete
        {
            get
            {
                if (Session == null) return false;
                if (Session.Measurements == null) return false;
                if (Session.Measurements.Count == 0) return false;
                return Session.Measurements.Last().Type == MeasurementType.Completed;
            }
        }
        /// <summary>
        /// Raises PropertyChanged on every assignment, including the null set by StartNewSession
        /// and repeats of the same layout.
        /// </summary>
        public PanelLayout CurrentPanelLayout
        {
            get
            {
                return myCurrentPanelLayout;
            }
            private set
            {
                myCurrentPanelLayout = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentPanelLayout"));
                }
            }
        }
        /// <summary>
        /// Builds a new list on each read, holding the Tagged measurements in session order, so
        /// changing the result does not affect the session, and no change notification is ever
        /// raised for this property.
        /// </summary>
        public IList<IMeasurement> StarredMeasurements
        {
            get
            {
                IList<IMeasurement> result = new List<IMeasurement>();
                foreach (var item in Session.Measurements)
                {
                    if (item.Tagged) result.Add(item);
                }
                return result;
            }
        }
        public static bool SessionDirty
        {
            get { return mySessionDirty; }
            set
            {
                mySessionDirty = value;
                if (SessionDirtyChanged == null) return;
                SessionDirtyChanged();
            }
        }

        public Image this[string detectorKey]
        {
            get { return Session.GetDetectorImage(detectorKey); }
        }
        public string SelectedMeasurementComment
        {
            get { return selectedMeasurementComment; }
            set
            {
                // With no selected measurement the value is ignored and no notification is raised.
                if (selectedMeasurement == null) return;

                // Null counts as the empty string for the comparison only; the measurement and the
                // field receive value as given.
                string newComment = (value != null) ? (value) : (string.Empty);
                if (string.Equals(selectedMeasurementComment, newComment)) return;

                selectedMeasurement.Comment = value;
                selectedMeasurementComment = value;

                if (PropertyChanged == null) return;
                PropertyChanged(this, new PropertyChangedEventArgs("SelectedMeasurementComment"));
            }
        }
        public IList<Metadata> SelectedMeasurementData
        {
            get { return selectedMeasurementData; }
            private set
            {
                // A null list is ignored, and a list equal element by element to the current one
                // is not stored and raises no notification.
                if (value == null) return;
                if (EqualMetadataList(value, selectedMeasurementData)) return;

                selectedMeasurementData = value;
                if (PropertyChanged == null) return;
                PropertyChanged(this, new PropertyChangedEventArgs("SelectedMeasurementData"));
            }
        }
        public IMeasurement SelectedMeasurement
        {
            get { return selectedMeasurement; }
            set
            {
                SetSelectedMeasurement(value);
            }
        }
        /// <summary>
        /// Whether a measurement is selected; raised with SelectedMeasurement.
        /// </summary>
        public bool HasSelectedMeasurement
        {
            get { return selectedMeasurement != null; }
        }
        public ObservableCollection<IMeasurement> SelectedMeasurements { get; private set; }
        /// <summary>
        /// Both flags are set from outside and notify on every assignment, changed or not.
        /// </summary>
        public bool HasUnmarked
        {
            get { return hasUnmarked; }
            set
            {
                hasUnmarked = value;
                if (PropertyChanged == null) return;
                PropertyChanged(this, new PropertyChangedEventArgs("HasUnmarked"));
            }
        }
        public bool HasMarked
        {
            get { return hasMarked; }
            set
            {
                hasMarked = value;
                if (PropertyChanged == null) return;
                PropertyChanged(this, new PropertyChangedEventArgs("HasMarked"));
            }
        }

        private void SetSelectedMeasurement(IMeasurement value)
        {
            // A null value leaves the previous metadata and comment in place; only the selection,
            // focus and notifications change.
            if (value != null) SelectedMeasurementData = value.Metadata.Data;
            SetPanelLayoutByDetector(value);
            if (selectedMeasurement != null) selectedMeasurement.Focused = false;
            selectedMeasurement = value;
            if (selectedMeasurement != null) selectedMeasurement.Focused = true;
            // Must follow the assignment above: the comment setter writes into
            // selectedMeasurement, so running it earlier would copy the new measurement's comment
            // into the old one.
            if (value != null) SelectedMeasurementComment = value.Comment;
            if (PropertyChanged == null) return;

            // Raised unconditionally because the comment setter returns without notifying when the
            // text is unchanged or the new selection is null.
            PropertyChanged(this, new PropertyChangedEventArgs("SelectedMeasurementComment"));
            PropertyChanged(this, new PropertyChangedEventArgs("SelectedMeasurement"));
            PropertyChanged(this, new PropertyChangedEventArgs("HasSelectedMeasurement"));
        }

        /// <summary>
        /// Switches CurrentPanelLayout to the first layout in session order whose DetectorKey
        /// equals the measurement's; with no match, or a null measurement, the current layout
        /// stays, even if it belongs to another detector.
        /// </summary>
        private void SetPanelLayoutByDetector(IMeasurement measurement)
        {
            if (measurement == null) return;
            foreach (var panelLayout in Session.PanelLayouts)
            {
                if (!panelLayout.DetectorKey.Equals(measurement.DetectorKey)) continue;
                CurrentPanelLayout = panelLayout;
                return;
            }
        }
        private static bool mySessionDirty;
        /// <summary>
        /// Null when no dispatcher is supplied, in which case the thread checks are skipped and
        /// work runs on the calling thread.
        /// </summary>
        private readonly Dispatcher myDispatcher;
        private PanelLayout myCurrentPanelLayout;
        /// <summary>
        /// Compared with Session.PreviousFileVersion when a file is loaded; files from an older
        /// version start dirty.
        /// </summary>
        private readonly int myFileVersion;
        private readonly X2Domain myX2Domain;
        private IList<Metadata> selectedMeasurementData;
        private IMeasurement selectedMeasurement;
        private bool hasUnmarked;
        private bool hasMarked;
        private string selectedMeasurementComment = string.Empty;
        private X2SessionController(int fileVersion)
        {
            myFileVersion = fileVersion;
            SelectedMeasurements = new ObservableCollection<IMeasurement>();
            FileName = string.Empty;
            // Goes through the property, so SessionDirtyChanged fires for listeners already
            // subscribed to the static event.
            SessionDirty = false;
            Session = new Session("1");
            IsListeningToBaseUnitMeasurements = true;
            // The handler only reacts to removals of completed measurements from this collection.
            Session.Measurements.CollectionChanged += MeasurementsOnCollectionChanged;
        }

        internal X2SessionController(X2Domain x2Domain, Dispatcher dispatcher, int fileVersion)
            : this(fileVersion)
        {
            myX2Domain = x2Domain;
            myDispatcher = dispatcher;
        }
        internal void AddMeasurement(X2Measurement x2Measurement, bool liveMeasurement)
        {
            if (!IsListeningToBaseUnitMeasurements)
            {
                return;
            }
            // From a non-dispatcher thread the call is queued with the same arguments and returns
            // at once, so the measurement is not yet in the session when the caller continues.
            if (myDispatcher != null && !myDispatcher.CheckAccess())
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                    {
                        AddMeasurement(x2Measurement, liveMeasurement);
                    });
                return;
            }
            if (x2Measurement.Type.Equals(MeasurementType.Template))
            {
                return;
            }
            // Read before the add, because afterwards Last() would be the new measurement itself.
            bool lastMeasurementWasComplete = IsLastMeasurementComplete;
            Session.AddMeasurement(x2Measurement);
            // The new measurement becomes selected when nothing is selected, when it is not live,
            // when the previous last measurement was Completed, or when it is itself Completed.
            // Example: a live Scan arriving while another measurement is selected and the previous
            // last is still a Scan leaves the selection alone.
            if (((SelectedMeasurement == null || !liveMeasurement) || lastMeasurementWasComplete) || x2Measurement.Type == MeasurementType.Completed)
            {
                SelectedMeasurement = x2Measurement;
            }
            if (x2Measurement.Type.Equals(MeasurementType.Completed))
            {
                SessionDirty = true;
            }
            // Only live measurements are announced to MeasurementReceivedFromInstrument.
            if (!liveMeasurement)
            {
                return;
            }

            if (MeasurementReceivedFromInstrument != null)
            {
                MeasurementReceivedFromInstrument(x2Measurement);
            }
        }
        internal void AddPanelLayout(PanelLayout panel)
        {
            Session.PanelLayouts.Add(panel);
        }
        internal void AddIcon(byte[] icon, string detectorKey)
        {
            Session.DetectorIcons.Add(detectorKey, new Detector { Key = detectorKey, Icon = icon });
        }

        public void SessionSavedAs(string filename)
        {
            // A null or empty name is ignored and leaves FileName and the dirty flag as they were.
            if (string.IsNullOrEmpty(filename))
            {
                return;
            }
            FileName = filename;
            SessionDirty = false;
        }
        public void StartNewSession(string filename)
        {
            // Resets the session, file name, dirty flag and selection details, and the export unit
            // choice and column keys on the domain's SpreadsheetController; CurrentPanelLayout
            // stays null until a measurement with a matching layout is selected.
            Session.Clear();
            FileName = filename;
            SessionDirty = false;
            CurrentPanelLayout = null;
            ResetMeasurementInformation();
            myX2Domain.SpreadsheetController.UnitsExcelExport = UnitsExcelExport.NoSelected;
            myX2Domain.SpreadsheetController.ColumnsToExportKeys = null;
        }
        private void ResetMeasurementInformation()
        {
            SelectedMeasurements.Clear();
            SelectedMeasurementData = new List<Metadata>();
            // The field, not the property: the property writes the comment into the measurement
            // that is still selected, which would mark the new session dirty.
            selectedMeasurementComment = string.Empty;
            // Raised explicitly because the data setter can return without notifying, and the
            // comment is set without one.
            if (PropertyChanged == null) return;
            PropertyChanged(this, new PropertyChangedEventArgs("SelectedMeasurementData"));
            PropertyChanged(this, new PropertyChangedEventArgs("SelectedMeasurementComment"));
        }

        public void StartNewSession(Session session, string filename)
        {
            if (myDispatcher != null && !myDispatcher.CheckAccess())
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                    {
                        StartNewSession(session, filename);
                    });
                return;
            }

            // The reset clears the dirty flag, so the version check below must come after it to
            // stick. Measurements are not copied here; they arrive from session.ReadMeasurements
            // through AddSessionMeasurementsOneByOneWithProgress.
            StartNewSession(filename);
            if (session.PreviousFileVersion < myFileVersion)
            {
                SessionDirty = true;
            }
            foreach (var panelLayout in session.PanelLayouts)
            {
                Session.PanelLayouts.Add(panelLayout);
            }
            foreach (var iconInfo in session.DetectorIcons)
            {
                Session.DetectorIcons.Add(iconInfo.Key, iconInfo.Value);
            }
        }

        public void AddSessionMeasurementsOneByOneWithProgress(Session session, BackgroundWorker backgroundWorker)
        {
            // Sorted by DateTime with ties broken by Number, so insertion order does not depend on
            // the order of ReadMeasurements; the sorted list is a separate copy.
            var measurements = SortMeasurments(session.ReadMeasurements);
            var measurementCount = measurements.Count;
            for (var i = 0; i < measurementCount; i++)
            {
                // Progress is reported before each insert: with 4 measurements the loop reports 0,
                // 25, 50 and 75, and the final 100 follows the loop. With no measurements only 100
                // is reported.
                var percentage = i / (double)measurementCount * 100;
                if (backgroundWorker != null)
                {
                    backgroundWorker.ReportProgress((int)Math.Round(percentage));
                }
                var measurement = measurements[i];
                // From the worker thread each insert is queued on the dispatcher, so this loop
                // does not wait for it to run.
                InsertOneMeasurement(measurement);
                // The pause grows by 1 ms per 100 measurements through integer division: i from 0
                // to 99 waits 50 ms, i = 250 waits 52 ms, so 100 measurements block the calling
                // thread for at least 5 seconds.
                Thread.Sleep(50 + i / 100);
            }
            if (backgroundWorker != null)
            {
                backgroundWorker.ReportProgress(100);
            }
            // Safe to clear here because the queued inserts hold references taken from the sorted
            // copy, not from ReadMeasurements.
            session.ReadMeasurements.Clear();
        }
        private static List<IMeasurement> SortMeasurments(IEnumerable<IMeasurement> measurements)
        {
            return measurements
                               .OrderBy(m => m.DateTime)
                               .ThenBy(m => m.Number)
                               .ToList();
        }
        /// <summary>
        /// Adds straight to the collection, bypassing AddMeasurement's listening flag, template
        /// filter, selection and dirty handling; an add does not trip the removal-only dirty
        /// handler.
        /// </summary>
        public void InsertOneMeasurement(IMeasurement measurement)
        {
            if (myDispatcher != null && !myDispatcher.CheckAccess())
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => InsertOneMeasurement(measurement)));
                return;
            }

            Session.Measurements.Add(measurement);
        }

        public void SelectLastMeasurement(Session session)
        {
            // Selects the last measurement of this controller's own Session, and does nothing when
            // it is empty.
            if (myDispatcher != null && !myDispatcher.CheckAccess())
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => SelectLastMeasurement(session)));
                return;
            }
            if (Session.Measurements.Any())
            {
                SelectedMeasurement = Session.Measurements.Last();
            }
        }
        public void AddBaseUnitMeasurements(List<IMeasurement> measurements)
        {
            if (myDispatcher != null && !myDispatcher.CheckAccess())
            {
                myDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                    {
                        AddBaseUnitMeasurements(measurements);
                    });
                return;
            }
            // Scan measurements are dropped; a batch of only scans leaves the session, the dirty
            // flag and the selection untouched.
            var nonScanMeasurements = (from x in measurements where x.Type != MeasurementType.Scan select x).ToList<IMeasurement>();
            if (!nonScanMeasurements.Any())
            {
                return;
            }
            // The batch is merged with everything already stored, so SortAndSetMeasurements is
            // given the full combined set.
            nonScanMeasurements.AddRange(Session.Measurements);
            Session.SortAndSetMeasurements(nonScanMeasurements);
            SessionDirty = true;
            if (!Session.Measurements.Any())
            {
                return;
            }
            // If the final measurement after sorting came from this batch it is selected;
            // otherwise the last entry of the list passed to SortAndSetMeasurements is. Example:
            // when the session was empty, every stored measurement came from the batch, so the
            // last one after sorting is selected.
            SelectedMeasurement = measurements.Select(x => x.Id).Contains(Session.Measurements.Last().Id) ? Session.Measurements.Last() : nonScanMeasurements.Last();
        }
        /// <summary>
        /// Static like SessionDirty. Only Remove actions count; adds, moves, replacements and
        /// resets never change the flag here.
        /// </summary>
        private static void MeasurementsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action != NotifyCollectionChangedAction.Remove)
            {
                return;
            }
            if (!IsRemovedMeasurementCompleted(args.OldItems))
            {
                return;
            }
            SessionDirty = true;
        }
        public void DeleteSelectedMeasurements()
        {
            IMeasurement measurement = null;

            var countSelected = SelectedMeasurements.Count;
            if (countSelected == 0) return;
            var countStored = Session.Measurements.Count;
            // A successor is picked only when some measurements will remain, and before the
            // removal, because GetNextSelectableMeaurement finds neighbours by index in the
            // still-full list.
            if (countSelected < countStored)
            {
                measurement = GetNextSelectableMeaurement();
            }

            Session.RemoveMeasurements(SelectedMeasurements.ToList());
            // Falls back to the first remaining measurement when the chosen neighbour was itself
            // removed or none was chosen.
            SelectAnotherMeasurement(measurement);
        }
        /// <summary>
        /// Starts from the item added last to SelectedMeasurements, which need not be lowest in
        /// session order, and takes the measurement after it, else the one before. Example: stored
        /// [A,B,C,D] with selection [B,C] gives D; selection [C,D] gives C, which is also deleted,
        /// so SelectAnotherMeasurement falls back to A. If that item is not stored, IndexOf gives
        /// -1 and the first measurement is returned.
        /// </summary>
        private IMeasurement GetNextSelectableMeaurement()
        {
            var countStored = Session.Measurements.Count;
            var lastSelectedMeasurement = SelectedMeasurements.Last();
            var index = Session.Measurements.IndexOf(lastSelectedMeasurement);
            if (index < countStored - 1)
            {
                return Session.Measurements[++index];
            }
            if (index > 0)
            {
                return Session.Measurements[--index];
            }
            return null;
        }
        private void SelectAnotherMeasurement(IMeasurement measurement)
        {
            if (IsValidMeasurement(measurement))
            {
                SelectedMeasurement = measurement;
                return;
            }
            if (!Session.Measurements.Any())
            {
                return;
            }
            SelectedMeasurement = Session.Measurements.First();
        }
        /// <summary>
        /// Requires the candidate to still be in the session, which rejects a neighbour that was
        /// part of the deleted selection.
        /// </summary>
        private bool IsValidMeasurement(IMeasurement m)
        {
            return m != null && Session.Measurements.Contains(m);
        }
        /// <summary>
        /// True as soon as any removed item is Completed. Any exception, such as a null list or an
        /// item failing the foreach cast to IMeasurement, yields false and leaves the dirty flag
        /// alone.
        /// </summary>
        private static bool IsRemovedMeasurementCompleted(IList removedItems)
        {
            try
            {
                foreach (IMeasurement removedItem in removedItems)
                {
                    if (removedItem.Type == MeasurementType.Completed)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Two null lists count as different, so the first assignment into an unset field always
        /// goes through; otherwise equal means same count and pairwise Metadata.Equals in the same
        /// order, so a reordered list counts as different.
        /// </summary>
        private static bool EqualMetadataList(IList<Metadata> l1, IList<Metadata> l2)
        {
            if (l1 == null || l2 == null) return false;
            if (l1.Count != l2.Count) return false;
            for (var i = 0; i < l1.Count; i++)
            {
                if (!l1[i].Equals(l2[i])) return false;
            }
            return true;
        }
    }
}
