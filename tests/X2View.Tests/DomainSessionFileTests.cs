/*
 * Runs session saving and opening, crash recovery and logging through one X2Domain shared by the
 * whole collection. The domain is created on a background thread that keeps a dispatcher running,
 * like the program's UI thread. Each test starts from a new empty session and builds measurements
 * in code. It then writes them with ExportSession, and reads them back with ImportSession through
 * Run, which waits for TaskCompleted or ErrorOccurred and then drains the dispatcher. Rewrite
 * edits a saved file into a corrupted, newer or version-1 one, and AssertSameSession compares the
 * result field by field. Since the domain and SessionDirty are shared, the collection's tests run
 * one at a time.
 */
namespace X2View.Tests {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security;
    using System.Threading;
    using System.Windows.Forms;
    using System.Windows.Threading;
    using System.Xml;
    using X2View.Domain;
    using X2View.Domain.InstrumentCommunication;
    using X2View.Domain.Session;
    using X2View.Domain.Utilities;
    using X2View.Language;
    using Xunit;

    /// <summary>
    /// One domain for the domain tests, created as the program creates it (file version 2)
    /// on a thread that runs its dispatcher, as the program's UI thread does.
    /// </summary>
    public sealed class DomainFixture : IDisposable {
        public DomainFixture() {
            // Lets the constructor return only once the thread has set Dispatcher and Domain.
            using (var created = new ManualResetEventSlim()) {
                // A background thread, so its dispatcher does not keep the test process alive.
                new Thread(() => {
                    // Creates and binds a dispatcher for this new thread; the domain is then built
                    // on it.
                    Dispatcher = Dispatcher.CurrentDispatcher;
                    Domain = new X2Domain(Dispatcher, 2, ConnectionMode.Ethernet);
                    // The program's views listen to the session controller.
                    Domain.SessionController.PropertyChanged += delegate { };
                    // Set before PushFrame, because PushFrame blocks this thread for as long as
                    // the frame runs.
                    created.Set();
                    // Mono's Dispatcher.Run shares one frame among all dispatchers; a frame of its own
                    // keeps this one running beside the other tests' dispatchers.
                    Dispatcher.PushFrame(new DispatcherFrame());
                }) { IsBackground = true }.Start();
                created.Wait();
            }
        }

        /// <summary>
        /// Written on the dispatcher thread and read only after created.Wait, so readers see the
        /// value that was set.
        /// </summary>
        public Dispatcher Dispatcher { get; private set; }

        public X2Domain Domain { get; private set; }

        /// <summary>Waits until the dispatcher has run what was posted to it so far.</summary>
        public void Drain() {
            using (var drained = new ManualResetEventSlim()) {
                // Runs after the work already queued at Normal priority or above; work queued at a
                // lower priority may still be waiting.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(drained.Set));
                Assert.True(drained.Wait(TimeSpan.FromSeconds(30)), "the dispatcher did not run");
            }
        }

        public void Dispose() {
            // Runs once, after the last test of the collection.
            Domain.Dispose();
        }
    }

    /// <summary>
    /// One domain for all domain tests: every spreadsheet controller hears the spreadsheet
    /// wrapper's static events, so a second live domain would change the shared workbook list at
    /// the same time.
    /// </summary>
    [CollectionDefinition(Name)]
    public class DomainCollection : ICollectionFixture<DomainFixture> {
        public const string Name = "Domain";
    }

    /// <summary>Saving and opening session files, and the crash recovery, through the domain.</summary>
    [Collection(DomainCollection.Name)]
    public class DomainSessionFileTests : IDisposable {
        private readonly DomainFixture fixture;
        private readonly X2Domain domain;
        /// <summary>
        /// A GUID in "N" form gives each test instance its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "x2v-tests-" + Guid.NewGuid().ToString("N"));

        public DomainSessionFileTests(DomainFixture fixture) {
            this.fixture = fixture;
            domain = fixture.Domain;
            Directory.CreateDirectory(folder);
            // Every test begins with a new empty session, so measurements from an earlier test do
            // not carry over.
            domain.SessionController.StartNewSession(string.Empty);
        }

        public void Dispose() {
            // Recursive delete removes the saved files along with the folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Image bytes for the detector icon, compared byte for byte after the session is opened
        /// again.
        /// </summary>
        private static readonly byte[] icon = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

        private static Metadata Meta(string key, string name, string text, params Metadata[] children) {
            // With no children, Data is an empty list and not null.
            return new Metadata { Key = key, Name = name, Text = text, Data = children.ToList() };
        }

        /// <summary>
        /// Three scaled and three unscaled values. The second of each has no value, no digit count
        /// and an UnderRange error, which AssertSameMeasurement checks after the round trip.
        /// </summary>
        private static X2Measurement Measurement(string id, int number, DateTime time, bool withWaveform, bool tagged, string comment) {
            var itemMeta = Meta("Filter", "Filter", "2.5 mm Al");
            var error = new KeyValuePair<string, string>("UnderRange", "Below range");
            // An empty pair marks a value without an error.
            var none = new KeyValuePair<string, string>(string.Empty, string.Empty);
            var scaled = new List<MeasurementValue> {
                new MeasurementValue("Dose", "Dose", "µGy", 125.4m, 3, none, itemMeta),
                new MeasurementValue("Tube voltage", "Kvp", "kV", null, null, error, itemMeta),
                new MeasurementValue("Time", "Time", "ms", 12.5m, null, none, itemMeta)
            };
            var unscaled = new List<MeasurementValue> {
                new MeasurementValue("Dose", "Dose", "Gy", 0.0001254m, 7, none, itemMeta),
                new MeasurementValue("Tube voltage", "Kvp", "V", null, null, error, itemMeta),
                new MeasurementValue("Time", "Time", "s", 0.0125m, null, none, itemMeta)
            };
            var waveforms = new List<Waveform>();
            if (withWaveform) {
                // Negatives, fractions and NaN, so the file must keep the samples exactly;
                // Assert.Equal on floats counts NaN as equal to NaN.
                var y = new[] { 0f, 1.5f, -2.25f, 3.125f, float.NaN };
                // The X samples are passed as zeros; after reading, AssertSameMeasurement expects
                // XSamples[1] to be 2, so the read values do not come from this array.
                waveforms.Add(new Waveform("µGy/s", "Dose", "Dose", 500f, new float[y.Length], y, 3, -2f));
            }
            return new X2Measurement(id, number, MeasurementType.Completed, time, "Mas", "X2 Mas Sensor",
                new MeasurementContext("12", number.ToString(), new DateTime(2026, 3, 4, 8, 0, 0, DateTimeKind.Local)),
                scaled, unscaled, waveforms,
                Meta("Device", "Device", "Base unit", Meta("Serial", "Serial number", "BU-0042"), Meta("Notes", "Notes", "Phantom at 100 cm")),
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("Beam filter", "On") },
                Meta("Debug", "Debug", "fw 1.2"),
                new KeyValuePair<string, string>(null, null), tagged, comment);
        }

        /// <summary>A session of two measurements, one with a waveform, a panel layout and an icon.</summary>
        private void BuildSession() {
            var session = domain.SessionController.Session;
            // Added in date order. The first measurement has a waveform, a tag and a comment; the
            // second has none of them, so both forms are written.
            session.Measurements.Add(Measurement("1", 1, new DateTime(2026, 3, 4, 9, 15, 30, DateTimeKind.Local), true, true, "First shot"));
            session.Measurements.Add(Measurement("2", 2, new DateTime(2026, 3, 4, 9, 16, 0, DateTimeKind.Local), false, false, string.Empty));
            session.PanelLayouts.Add(new PanelLayout { DetectorKey = "Mas", Name = "Default", ColumnsPerRow = 3, FontScale = 1.5f, Keys = new List<string> { "Dose", "Kvp" } });
            session.DetectorIcons.Add("Mas", new Detector { Key = "Mas", Icon = icon });
        }

        /// <summary>Runs an asynchronous job of the domain and returns the exception it ended in, or null.</summary>
        private Exception Run(IThreadHandler handler, Action start) {
            Exception error = null;
            using (var done = new ManualResetEventSlim()) {
                // Kept in locals, so the same delegates can be removed in the finally block;
                // otherwise they would stay on the shared handler and fire in later tests.
                Action completed = done.Set;
                // An error also ends the wait, with its exception kept for the caller.
                Action<Exception, string> failed = (e, m) => { error = e; done.Set(); };
                handler.TaskCompleted += completed;
                handler.ErrorOccurred += failed;
                try {
                    // Started only after subscribing, so a job that finishes at once is not
                    // missed.
                    start();
                    Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "the job did not finish");
                    // The job's results are applied on the dispatcher, so it is drained before the
                    // caller asserts on the session.
                    fixture.Drain();
                }
                finally {
                    handler.TaskCompleted -= completed;
                    handler.ErrorOccurred -= failed;
                }
            }
            return error;
        }

        private string Save() {
            // A fixed name in the test's folder; a second Save in the same test writes over the
            // first file.
            var file = Path.Combine(folder, "session.x2v");
            // ExportSession returns false on failure; LastException then goes into the assertion
            // message.
            Assert.True(domain.FileIO.ExportSession(file, false), "export failed: " + domain.FileIO.LastException);
            return file;
        }

        private Exception Open(string file) {
            // Null means the import ended in TaskCompleted; otherwise this is the exception it
            // ended in.
            return Run(domain.FileIO, () => domain.FileIO.ImportSession(file));
        }

        private static void AssertSameMeasurement(IMeasurement expected, IMeasurement actual, bool timeOrigin) {
            Assert.Equal(expected.Id, actual.Id);
            Assert.Equal(expected.Number, actual.Number);
            Assert.Equal(expected.Type, actual.Type);
            Assert.Equal(expected.DateTime, actual.DateTime);
            Assert.Equal(expected.DetectorKey, actual.DetectorKey);
            Assert.Equal(expected.DetectorName, actual.DetectorName);
            Assert.Equal(expected.Tagged, actual.Tagged);
            Assert.Equal(expected.Comment, actual.Comment);
            Assert.Equal(expected.ErrorName, actual.ErrorName);
            foreach (var values in new[] { Tuple.Create(expected.ScaledValues, actual.ScaledValues), Tuple.Create(expected.UnscaledValues, actual.UnscaledValues) }) {
                Assert.Equal(values.Item1.Count, values.Item2.Count);
                for (var i = 0; i < values.Item1.Count; i++) {
                    var e = values.Item1[i];
                    var a = values.Item2[i];
                    Assert.Equal(new object[] { e.Label, e.Key, e.Unit, e.Value, e.Digits }, new object[] { a.Label, a.Key, a.Unit, a.Value, a.Digits });
                    Assert.Equal(e.Metadata, a.Metadata);
                }
            }
            // Fixed expectations, because every measurement built here has the same error on its
            // second scaled value.
            Assert.Equal("UnderRange", actual.ScaledValues[1].Error.Key);
            Assert.Equal("Below range", actual.ScaledValues[1].Error.Value);
            Assert.Equal(expected.Waveforms.Count, actual.Waveforms.Count);
            for (var i = 0; i < expected.Waveforms.Count; i++) {
                var e = expected.Waveforms[i];
                var a = actual.Waveforms[i];
                // When timeOrigin is false, a time origin of 0 is expected, as for files without
                // the attribute.
                Assert.Equal(new object[] { e.Key, e.Unit, e.SampleRate, timeOrigin ? e.TimeOrigin : 0f }, new object[] { a.Key, a.Unit, a.SampleRate, a.TimeOrigin });
                Assert.Equal(e.YSamples, a.YSamples);
                // Only the first measurement has a waveform, so these checks apply to it alone.
                Assert.Equal(2f, a.XSamples[1]);
                Assert.True(a.ErrorInWaveform);
            }
            Assert.Equal(expected.Settings, actual.Settings);
            Assert.Equal(expected.Metadata, actual.Metadata);
            Assert.Equal(expected.DebugMetadata, actual.DebugMetadata);
            Assert.Equal(expected.MeasurementContext.SessionId, actual.MeasurementContext.SessionId);
            Assert.Equal(expected.MeasurementContext.SessionIndex, actual.MeasurementContext.SessionIndex);
            Assert.Equal(expected.MeasurementContext.SessionStartDate, actual.MeasurementContext.SessionStartDate);
        }

        private void AssertSameSession(List<IMeasurement> expected, ICollection<IMeasurement> actual, bool timeOrigin) {
            Assert.Equal(expected.Count, actual.Count);
            for (var i = 0; i < expected.Count; i++) {
                AssertSameMeasurement(expected[i], actual.ElementAt(i), timeOrigin);
            }
        }

        [Fact]
        public void ExportThenImport_GivesTheSameSessionBack() {
            BuildSession();
            var saved = domain.SessionController.Session.Measurements.ToList();
            // Selects the commented first measurement before saving, to show that selection and
            // comment survive starting a new session.
            domain.SessionController.SelectedMeasurement = saved[0];
            var file = Save();

            // The commented measurement still selected neither makes the new session dirty nor loses its comment.
            domain.SessionController.StartNewSession(string.Empty);
            Assert.False(X2SessionController.SessionDirty);
            Assert.Null(Open(file));

            var session = domain.SessionController.Session;
            AssertSameSession(saved, session.Measurements, true);
            var layout = session.PanelLayouts.Single();
            Assert.Equal(new object[] { "Mas", "Default", 3, 1.5f }, new object[] { layout.DetectorKey, layout.Name, layout.ColumnsPerRow, layout.FontScale });
            Assert.Equal(new[] { "Dose", "Kvp" }, layout.Keys);
            Assert.Equal(icon, session.DetectorIcons["Mas"].Icon);
            Assert.Equal(file, domain.SessionController.FileName);
            // After opening, the last measurement is selected, not the one selected before saving.
            Assert.Same(session.Measurements.Last(), domain.SessionController.SelectedMeasurement);
            Assert.False(X2SessionController.SessionDirty);

            // The opened session is saved again as it was read.
            var again = Path.Combine(folder, "again.x2v");
            Assert.True(domain.FileIO.ExportSession(again, false), "second export failed: " + domain.FileIO.LastException);
            // Identical text shows that reading and writing again loses and adds nothing.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(again));

            // Values without metadata are equal only with the same label, key, unit and value.
            Assert.Equal(new MeasurementValue("Dose", "Dose", "Gy", 1m), new MeasurementValue("Dose", "Dose", "Gy", 1m));
            Assert.NotEqual(new MeasurementValue("Dose", "Dose", "Gy", 1m), new MeasurementValue("Dose", "Dose", "Gy", 2m));
        }

        [Fact]
        public void Import_InsertsTheMeasurementsInDateOrder() {
            var session = domain.SessionController.Session;
            // Added in reverse date order; after import they come back sorted by date, so "1"
            // comes before "2".
            session.Measurements.Add(Measurement("2", 2, new DateTime(2026, 3, 4, 9, 16, 0, DateTimeKind.Local), false, false, string.Empty));
            session.Measurements.Add(Measurement("1", 1, new DateTime(2026, 3, 4, 9, 15, 30, DateTimeKind.Local), false, false, string.Empty));
            var file = Save();

            domain.SessionController.StartNewSession(string.Empty);
            Assert.Null(Open(file));

            Assert.Equal(new[] { "1", "2" }, domain.SessionController.Session.Measurements.Select(m => m.Id));
        }

        [Fact]
        public void SaveStateThenRecover_RestoresTheSessionAndDeletesTheRecoveryFile() {
            // Clears any recovery state left by earlier runs, so PreviousStateExists reflects only
            // this save.
            domain.RemovePreviousState();
            BuildSession();
            var saved = domain.SessionController.Session.Measurements.ToList();

            Assert.Null(Run(domain.FileIO, domain.SaveState));
            Assert.True(domain.PreviousStateExists());

            // Recovery reports through the domain's own events and puts its result in
            // RecoveredSession, not in the live session.
            Assert.Null(Run(domain, domain.RecoverPreviousState));
            AssertSameSession(saved, domain.RecoveredSession.ReadMeasurements, true);
            Assert.Single(domain.RecoveredSession.PanelLayouts);
            // Recovering deletes the recovery file.
            Assert.False(domain.PreviousStateExists());
        }

        /// <summary>Writes the saved file back with a change to its document, keeping the md5 valid when asked.</summary>
        private static void Rewrite(string file, Action<XmlDocument> change, bool updateMd5) {
            var document = new XmlDocument();
            document.Load(file);
            change(document);
            if (updateMd5) {
                using (var md5 = System.Security.Cryptography.MD5.Create()) {
                    // The MD5 of the root element's inner XML as UTF-8, written as lowercase hex
                    // (two digits a byte, e.g. 10 gives "0a"). Without this update the file keeps
                    // its old md5.
                    var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(document.DocumentElement.InnerXml));
                    document.DocumentElement.SetAttribute("md5", string.Concat(hash.Select(b => b.ToString("x2"))));
                }
            }
            document.Save(file);
        }

        [Fact]
        public void Import_EndsInTheReadersError_ForAForeignFileABadChecksumAndANewerVersion() {
            var foreign = Path.Combine(folder, "foreign.x2v");
            // Well-formed XML that is not a session file.
            File.WriteAllText(foreign, "<Workbook><Sheet /></Workbook>");
            var error = Open(foreign);
            // Mono's XmlSyntaxException drops the message it is given, so only the type is checked.
            Assert.IsType<XmlSyntaxException>(error);

            BuildSession();
            var file = Save();
            // The comment is changed and the md5 left as it was, so the checksum no longer
            // matches.
            Rewrite(file, d => d.DocumentElement.SelectSingleNode("//Comment").InnerText = "changed", false);
            error = Open(file);
            Assert.IsType<InvalidDataException>(error);
            Assert.Equal(Strings.SessionReader_ReadSession_The_file_is_corrupted_, error.Message);

            // Saves a fresh, valid file over the changed one before the next case.
            file = Save();
            // A newer version with a valid md5, so only the version can cause the refusal.
            Rewrite(file, d => d.DocumentElement.SetAttribute("version", "3"), true);
            error = Open(file);
            Assert.IsType<NotSupportedException>(error);
            Assert.Equal(Strings.SessionReader_ReadSession_version_too_old, error.Message);
        }

        [Fact]
        public void Import_OpensAVersion1FileWithoutTimeOrigin_AndMarksTheSessionDirty() {
            BuildSession();
            var saved = domain.SessionController.Session.Measurements.ToList();
            var file = Save();
            // Version 1 and no timeOrigin on any Waveform, with the md5 refreshed so the file is
            // otherwise valid.
            Rewrite(file, d => {
                d.DocumentElement.SetAttribute("version", "1");
                foreach (XmlElement waveform in d.GetElementsByTagName("Waveform")) {
                    waveform.RemoveAttribute("timeOrigin");
                }
            }, true);

            domain.SessionController.StartNewSession(string.Empty);
            Assert.Null(Open(file));

            // The time origins are expected to come back as 0.
            AssertSameSession(saved, domain.SessionController.Session.Measurements, false);
            // Opening a version-1 file leaves the session dirty, unlike opening a current file.
            Assert.True(X2SessionController.SessionDirty);
        }

        [Fact]
        public void TestLogging_WritesTheExceptionToTheLogFile_AndOpensTheLogWindow() {
            // Reads the logger's private static file name by reflection; GetValue(null) because
            // the field is static.
            var logFile = (string)typeof(X2VLogger).GetField("logFilename", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

            domain.TestLogging();

            // Single also asserts that exactly one log window is open.
            var window = Application.OpenForms.Cast<Form>().Single(f => f.Text == "X2 View log file");
            var deadline = DateTime.Now.AddSeconds(30);
            // Polls for up to 30 seconds, since the entry may be written after TestLogging
            // returns.
            while (!File.ReadAllText(logFile).Contains("Testing to throw an exception, catch it, log it and display the logfile.") && DateTime.Now < deadline) {
                Thread.Sleep(100);
            }
            Assert.Contains("X2Domain.ThrowExceptionCatchLogAndOpenLogfile()", File.ReadAllText(logFile));
            Assert.Contains("System.Exception: Testing to throw an exception", File.ReadAllText(logFile));

            // A write while the file is held open elsewhere loses that entry; the program goes on
            // (an exception left unhandled on the writing thread would end it).
            var unhandled = new List<object>();
            UnhandledExceptionEventHandler record = (sender, e) => unhandled.Add(e.ExceptionObject);
            // A process-wide handler, removed straight after, that records any exception left
            // unhandled on the logger's thread.
            AppDomain.CurrentDomain.UnhandledException += record;
            // FileShare.None holds the file so the logger's write cannot open it.
            using (new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.None)) {
                X2VLogger.Log("Written while the file is held open");
                // Gives the writing thread time to meet the locked file while it is still held.
                Thread.Sleep(1000);
            }
            AppDomain.CurrentDomain.UnhandledException -= record;
            Assert.Empty(unhandled);

            domain.OpenLogFile();
            // Opening the log again reuses the open window instead of adding a second one.
            Assert.Same(window, Application.OpenForms.Cast<Form>().Single(f => f.Text == "X2 View log file"));
            // Closed, so that no window is left open for later tests.
            window.Close();
        }
    }
}
