using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.ObjectModel;

namespace X2View.Domain.Session
{
    /// <summary>
    /// Holds the open session, its file name and the measurement selection, and receives
    /// measurements sent from the instrument.
    /// </summary>
    public interface ISessionController : INotifyPropertyChanged
    {
        /// <summary>
        /// Tells whether any measurement is marked, or any left unmarked.
        /// </summary>
        bool HasMarked { get; set; }
        bool HasUnmarked { get; set; }
        /// <summary>
        /// While true, measurements from the base unit are added and reported by
        /// MeasurementReceivedFromInstrument.
        /// </summary>
        bool IsListeningToBaseUnitMeasurements { get; set; }
        string FileName { get; }
        Session Session { get; }
        PanelLayout CurrentPanelLayout { get; }
        ObservableCollection<IMeasurement> SelectedMeasurements { get; }
        IMeasurement SelectedMeasurement { get; set; }
        IList<Metadata> SelectedMeasurementData { get;}
        IList<IMeasurement> StarredMeasurements { get; }
        event Action<IMeasurement> MeasurementReceivedFromInstrument;

        /// <summary>
        /// Starts a new empty session with the default filename
        /// </summary>
        void StartNewSession( string filename );

        /// <summary>
        /// Starts a new session
        /// </summary>
        void StartNewSession( Session session, string filename );

        /// <summary>
        /// Updates the filename after the session was saved at new path
        /// </summary>
        /// <param name="filename">The new filename.</param>
        void SessionSavedAs(string filename);

        /// <summary>
        /// Adds the measurements one by one with progress indicator with worker.
        /// </summary>
        /// <example>
        /// conroller.AddSessionMeasurementsOneByOneWithProgress (session, new BackgroundWorker());
        /// </example>
        /// <param name="session">The session.</param>
        /// <param name="backgroundWorker">The background worker.</param>
        void AddSessionMeasurementsOneByOneWithProgress(Session session, System.ComponentModel.BackgroundWorker backgroundWorker);
        /// <summary>
        /// Removes every measurement in SelectedMeasurements from the session.
        /// </summary>
        void DeleteSelectedMeasurements();
        void SelectLastMeasurement(Session session);
    }

    /// <summary>
    /// Stage of a measurement: a template, in progress, or finished.
    /// </summary>
    public enum MeasurementType
    {
        Template,
        Progressed,
        Completed,
        Scan
    }
}
