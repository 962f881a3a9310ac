/*
 * Exercises the instrument side of X2Domain (connecting, status, probes, probe settings, survey
 * commands, session import, firmware and failure paths) and checks what the controller reports
 * against the unit's sample data. Each test builds its own domain with Start on the fixture's
 * dispatcher. It then connects through ConnectOverEthernet or ConnectOverBluetooth and reads
 * controller state through OnDispatcher or WaitUntil, so every read falls between the dispatcher's
 * events. Tests that need a changed unit call StartOtherUnit before connecting. Dispose takes the
 * domain down first and then that unit and its folder. BtConnectionManager.Instance and
 * X2SessionController.SessionDirty are static, so their state carries across tests.
 */
namespace X2View.Tests {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using System.Windows.Threading;
    using X2BaseUnit;
    using X2Sdk.Connections;
    using X2Sdk.Translators;
    using X2View.Domain;
    using X2View.Domain.InstrumentCommunication;
    using X2View.Domain.Session;
    using X2View.Language;
    using Xunit;

    /// <summary>
    /// The domain's instrument jobs, driven through X2Domain as the program does, against the stand-in
    /// base unit: the shared one (HTTP 8080, link port 9001) or, where a test needs a unit of its own,
    /// a second one from a changed copy of the sample data on link port 9002, reached over Bluetooth by
    /// its address.
    /// </summary>
    [Collection(StandInBaseUnitCollection.Name)]
    public class DomainInstrumentTests : IDisposable {
        /// <summary>
        /// Link port of the second unit, kept apart from the shared unit's port so that both can
        /// listen at once.
        /// </summary>
        private const int otherPort = 9002;
        /// <summary>
        /// Upper bound for every wait here: each WaitUntil poll loop, each OnDispatcher handshake
        /// and each TryTake or WaitOne. A slow run fails an assertion instead of hanging.
        /// </summary>
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(15);
        private readonly StandInBaseUnitFixture fixture;
        /// <summary>
        /// Set by Start, so it stays null when a test fails before connecting, and Dispose skips
        /// the domain then.
        /// </summary>
        private X2Domain domain;
        /// <summary>
        /// Set only by StartOtherUnit; Dispose takes a non-null value as the sign that otherFolder
        /// exists too.
        /// </summary>
        private LinkFront otherFront;
        private string otherFolder;

        /// <summary>
        /// xUnit makes a new instance for each test and passes in the collection's shared fixture,
        /// so every field except the fixture belongs to one test.
        /// </summary>
        public DomainInstrumentTests(StandInBaseUnitFixture fixture) {
            this.fixture = fixture;
        }

        private IInstrumentController Controller { get { return domain.InstrumentController; } }

        private ISessionController Sessions { get { return domain.SessionController; } }

        /// <summary>
        /// Leaves the domain disconnected and in Ethernet mode with no preferred unit, so that its
        /// connection handler (which lives on) neither takes Bluetooth links nor connects again.
        /// </summary>
        public void Dispose() {
            // The finally block closes the second unit and deletes its folder even when the
            // disconnect wait fails its assertion and skips the rest.
            try {
                if (domain != null) {
                    Controller.DisconnectBu();
                    // Waits for Disconnected before switching to Ethernet, so the mode change does
                    // not meet a connection that is still being torn down.
                    WaitUntil(() => Controller.InstrumentStatus.InstrumentState == InstrumentStates.Disconnected);
                    Controller.ConnectionMode = ConnectionMode.Ethernet;
                    domain.Dispose();
                }
            } finally {
                if (otherFront != null) {
                    otherFront.Dispose();
                    // Recursive delete, because the copied sample data keeps its subfolders.
                    Directory.Delete(otherFolder, true);
                }
            }
        }

        /// <summary>Creates the domain as the program does; the program's views listen to the session's changes.</summary>
        private void Start(ConnectionMode mode) {
            // The 2 is the file version, as in DomainFixture. The domain raises its events on the
            // fixture's dispatcher, which is why the tests read its state through OnDispatcher.
            domain = new X2Domain(fixture.Dispatcher, 2, mode);
            ((INotifyPropertyChanged)Sessions).PropertyChanged += delegate { };
        }

        /// <summary>
        /// Ethernet mode: discovery finds the preferred unit and the controller connects. Gives the
        /// names each BaseunitsChanged after the Bluetooth scan listed.
        /// </summary>
        private BlockingCollection<string[]> ConnectOverEthernet() {
            Start(ConnectionMode.Ethernet);
            // The handler's first Bluetooth scan runs in every mode, and a scan that finds the preferred
            // name connects over Bluetooth; let it be handled before a name is preferred.
            WaitUntil(() => !BtConnectionManager.Instance.IsScanningStarted && Controller.BaseUnitNames.Count > 0);
            // Subscribed only after the first scan is handled, so only the announcements from here
            // on are captured. Each entry is a copy of the names at that moment, so later changes
            // leave it as it was.
            var announced = new BlockingCollection<string[]>();
            Controller.BaseunitsChanged += (sender, e) => announced.Add(Controller.BaseUnitNames.ToArray());
            // In Ethernet mode, naming the preferred unit is what lets discovery connect; nothing
            // connects before this line.
            Controller.PreferredBaseUnitName = VirtualBaseUnit.DefaultName;
            WaitUntilConnected();
            return announced;
        }

        /// <summary>Normal mode: ConnectBu over the Bluetooth stand-in.</summary>
        private void ConnectOverBluetooth(string name, int port) {
            Start(ConnectionMode.Normal);
            // The address is the loopback host plus the link port, so the Bluetooth path reaches
            // the unit listening on that port.
            Controller.ConnectBu(name, "127.0.0.1:" + port);
            WaitUntilConnected();
        }

        private void WaitUntilConnected() {
            // Connected alone is not enough: the probes must be listed and the controller idle, so
            // the test's first command does not overlap the reads that follow a connection.
            WaitUntil(() => Controller.InstrumentStatus.InstrumentState == InstrumentStates.Connected && Controller.ProbeStatus.Count > 0 && !Controller.Busy);
        }

        /// <summary>A second unit with the sample data as changed by <paramref name="change"/>, on link port 9002.</summary>
        private VirtualBaseUnit StartOtherUnit(Action<string> change) {
            // A GUID in "N" form (32 hex digits, no hyphens) makes the folder unique, so leftovers
            // from an earlier run cannot clash.
            otherFolder = Path.Combine(Path.GetTempPath(), "x2unit" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(SdkTranslatorTests.DataFolder, "*", SearchOption.AllDirectories)) {
                // Cuts the data folder's prefix and the leading separator to keep the relative
                // path, e.g. DataFolder\meta\BaseUnit\firmware.xml becomes
                // otherFolder\meta\BaseUnit\firmware.xml.
                var copy = Path.Combine(otherFolder, file.Substring(SdkTranslatorTests.DataFolder.Length).TrimStart(Path.DirectorySeparatorChar));
                // File.Copy does not create folders, so each file's parent is created first; this
                // does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The change runs after copying but before the unit is built on the folder, so the
            // unit starts with the changed data.
            change(otherFolder);
            var unit = new VirtualBaseUnit(otherFolder, VirtualBaseUnit.DefaultName);
            // Kept in a field so that Dispose, or the disconnect test, can close the unit's port.
            otherFront = new LinkFront(unit, otherPort);
            return unit;
        }

        /// <summary>Checks the condition on the dispatcher thread, between the events it runs, until it holds.</summary>
        private void WaitUntil(Func<bool> condition) {
            // Polls every 20 ms until the condition holds or the wait ends. The assertion after
            // the loop runs the check once more, so it judges the latest state and not the last
            // poll.
            var end = DateTime.UtcNow + wait;
            while (!OnDispatcher(condition) && DateTime.UtcNow < end) {
                Thread.Sleep(20);
            }
            Assert.True(OnDispatcher(condition));
        }

        /// <summary>
        /// Queues the function at Background priority, below Normal, so it runs after the
        /// dispatcher's pending normal work. It blocks the calling thread until the function has
        /// run.
        /// </summary>
        private T OnDispatcher<T>(Func<T> function) {
            var result = default(T);
            Exception error = null;
            var done = new ManualResetEvent(false);
            fixture.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                try {
                    // An exception is caught here and rethrown on the test thread below; thrown on
                    // the dispatcher thread, it would never reach the test.
                    result = function();
                } catch (Exception e) {
                    error = e;
                }
                done.Set();
            }));
            // If the dispatcher is blocked longer than the wait, the test fails here instead of
            // returning a default value.
            Assert.True(done.WaitOne(wait));
            if (error != null) {
                throw new InvalidOperationException("Failed on the dispatcher thread", error);
            }
            return result;
        }

        private static X2Sdk.Models.Measurement Sample(string folder, string id) {
            // Reads every file in the sample folder except list.xml as a measurement and keeps the
            // one with the id. Single throws when no file or more than one file has that id.
            return Directory.GetFiles(Path.Combine(SdkTranslatorTests.DataFolder, folder)).Where(f => Path.GetFileName(f) != "list.xml")
                .Select(f => new MeasurementTranslator().ReadBytes(File.ReadAllBytes(f)))
                .Single(m => m.Id == id);
        }

        [Fact]
        public void Ethernet_ConnectsToThePreferredUnitItFoundAndNamed_WithItsStatusProbesFirmwareAndIdentity() {
            var announced = ConnectOverEthernet();

            string[] names;
            // Takes the first announcement made after the preferred name was set; it must already
            // include the unit that was found.
            Assert.True(announced.TryTake(out names, wait));
            Assert.Contains(VirtualBaseUnit.DefaultName, names);
            var status = Controller.InstrumentStatus;
            Assert.Equal(ConnectionType.Ethernet, status.ConnectionType);
            Assert.Equal(VirtualBaseUnit.DefaultName, status.Name);
            Assert.NotNull(status.InstrumentIcon);
            // The probe icons fill in after the connection, so the test waits for both probes and
            // their icons before checking them.
            WaitUntil(() => Controller.ProbeStatus.Count == 2 && Controller.ProbeStatus.All(p => p.ProbeIcon != null));
            // Sorted, because the order of the probe list is not what is checked.
            Assert.Equal(new[] { "Mas", "Survey" }, Controller.ProbeStatus.Select(p => p.Key).OrderBy(k => k));
            Assert.Equal(ProbeStatus.ProbeState.Ready, Controller.ProbeStatus.First(p => p.Key == "Mas").State);
            Assert.Equal("4.2.1", Controller.InstrumentFirmware.VersionName);
            Assert.Equal(4, Controller.InstrumentFirmware.PcInterfaceGeneration);
            Assert.Equal("100001", Controller.InstrumentIdentity.SerialNumber);
            Assert.Equal(4, Controller.SensorInterfaceGeneration);
            // The unit's meta files, zipped as parts of their own content type.
            using (var package = System.IO.Packaging.Package.Open(new MemoryStream(Controller.InstrumentInfo), FileMode.Open, FileAccess.Read)) {
                // One part for each meta file, each marked as XML.
                Assert.Equal(new[] { "application/xml", "application/xml", "application/xml" }, package.GetParts().Select(part => part.ContentType));
            }
        }

        [Fact]
        public void Bluetooth_ConnectBuConnects_AndDisconnectBuStartsNoReconnection() {
            ConnectOverBluetooth(VirtualBaseUnit.DefaultName, LinkFront.DefaultPort);

            Assert.Equal(ConnectionType.Bluetooth, Controller.InstrumentStatus.ConnectionType);
            Assert.Equal(VirtualBaseUnit.DefaultName, Controller.InstrumentStatus.Name);
            Assert.Equal("100001", Controller.InstrumentIdentity.SerialNumber);
            WaitUntil(() => Controller.ProbeStatus.Count == 2);

            // After disconnecting, a new scan finds the unit again, but it must not connect to it.
            Controller.DisconnectBu();
            WaitUntil(() => Controller.InstrumentStatus.InstrumentState == InstrumentStates.Disconnected && Controller.ProbeStatus.Count == 0);
            Controller.SearchBaseUnits();
            // Waits for the scan to finish, so a reconnection the scan might start would already
            // show in the checks below.
            WaitUntil(() => !BtConnectionManager.Instance.IsScanningStarted);
            Assert.True(OnDispatcher(() => Controller.InstrumentStatus.InstrumentState == InstrumentStates.Disconnected));
            Assert.False(BtConnectionManager.Instance.IsConnected || BtConnectionManager.Instance.IsConnecting);
            Assert.Contains(VirtualBaseUnit.DefaultName, Controller.BaseUnitNames);
        }

        [Fact]
        public void StoreMeasurement_AddsTheSamplesMeasurementToTheSession_SelectedAsNewest() {
            ConnectOverEthernet();
            var received = new BlockingCollection<IMeasurement>();
            // Subscribed before StoreMeasurement, so a fast delivery is not missed.
            Sessions.MeasurementReceivedFromInstrument += received.Add;

            Controller.StoreMeasurement();

            IMeasurement measurement;
            Assert.True(received.TryTake(out measurement, wait));
            // Uses the id of the measurement that arrived to pick the matching sample, so the test
            // does not depend on which stored measurement the unit sends.
            var sample = Sample("measurements", measurement.Id);
            // The very same object is appended at the session's end and selected.
            Assert.Same(measurement, OnDispatcher(() => Sessions.Session.Measurements.Last()));
            Assert.Same(measurement, Sessions.SelectedMeasurement);
            Assert.Equal(MeasurementType.Completed, measurement.Type);
            Assert.Equal(sample.Items.Select(i => i.ScaledValue.Value), measurement.ScaledValues.Select(v => v.Value));
            Assert.Equal(sample.Items.Select(i => i.ScaledValue.Unit), measurement.ScaledValues.Select(v => v.Unit));
            Assert.Equal(sample.Items.Select(i => i.UnscaledValue.Unit), measurement.UnscaledValues.Select(v => v.Unit));
            // Only the items that carry a waveform are compared, in order, with the measurement's
            // waveforms.
            Assert.Equal(sample.Items.Where(i => i.Waveform != null).Select(i => i.Waveform.Samples), measurement.Waveforms.Select(w => w.YSamples));
            // Storing a measurement also gives the session a panel layout for the sample's sensor.
            Assert.True(Sessions.Session.HasPanelLayout(sample.SensorKey));
        }

        [Fact]
        public void ProbeSettings_AreShown_AndAChangedValueIsWrittenToTheUnitAndReadBack() {
            ConnectOverEthernet();

            var settings = Controller.GetProbeSettings();
            Assert.Equal("Mas", settings.ProbeKey);
            // Single asserts that exactly one setting of each kind exists.
            var autoReset = settings.Items.OfType<BooleanSetting>().Single();
            var filter = settings.Items.OfType<EnumSetting>().Single();
            var delay = settings.Items.OfType<RangeSetting>().Single();
            Assert.Equal("Auto reset", autoReset.Name);
            Assert.Equal(new[] { "Al", "Cu" }, filter.Entries.Select(e => e.Key));
            Assert.Equal(new object[] { 0m, 1000m, 10m, "ms" }, new object[] { delay.Min, delay.Max, delay.Step, delay.Unit });

            // Each value is changed away from its current value (toggled, swapped or stepped by
            // 10), so the read-back proves a write and not a default.
            autoReset.Value = !autoReset.Value;
            filter.Value = filter.Value == "Al" ? "Cu" : "Al";
            delay.Value += 10;
            Controller.SetProbeSettings(settings);

            // A fresh read from the unit, not the changed local object, so equal values show that
            // SetProbeSettings reached the unit.
            var readBack = Controller.GetProbeSettings();
            Assert.Equal(autoReset.Value, readBack.Items.OfType<BooleanSetting>().Single().Value);
            Assert.Equal(filter.Value, readBack.Items.OfType<EnumSetting>().Single().Value);
            Assert.Equal(delay.Value, readBack.Items.OfType<RangeSetting>().Single().Value);
            // The unit pushes the settings back; the probe shows them (it has none before the first push).
            WaitUntil(() => {
                // The probe has no settings before the first push, so null is treated as not shown
                // yet.
                var shown = Controller.ProbeStatus.First(p => p.Key == "Mas").ProbeSettings;
                return shown != null && shown.Items.OfType<EnumSetting>().Single().Value == filter.Value;
            });
        }

        [Fact]
        public void Survey_StartStopAndZeroCommands_ChangeTheUnitsMode_AndItsPushesRaiseEvents() {
            // A unit with the survey meter alone: the controller takes it for a survey connection.
            var unit = StartOtherUnit(folder => File.Delete(Path.Combine(folder, "probestate", "Mas.xml")));
            // Connects to the second unit, whose copied data has no Mas probe state.
            ConnectOverBluetooth("X2 Base Unit – 100002", otherPort);
            var modes = new BlockingCollection<SurveyMode>();
            var bars = new BlockingCollection<DoseBarInfo>();
            // Only modes pushed by the unit are queued, so the controller's own changes do not
            // fill the queue that pushed reads in order.
            Controller.SurveyModeChanged += args => { if (args.IsFromBu) modes.Add(args.SurveyMode); };
            Controller.DoseBarChanged += args => bars.Add(args.BarInfo);
            // Reads the unit's survey mode file directly and gives "trigMode/state", e.g.
            // "Manual/Measuring".
            Func<string> unitMode = () => {
                var mode = System.Xml.Linq.XElement.Parse(System.Text.Encoding.UTF8.GetString(unit.Read("/settings/surveymode.xml")));
                return (string)mode.Attribute("trigMode") + "/" + (string)mode.Attribute("state");
            };
            // Takes the next pushed mode within the wait and checks it, so the pushes must arrive
            // in the order the commands were sent.
            Action<SurveyTrigMode, SurveyState> pushed = (trigMode, state) => {
                SurveyMode mode;
                Assert.True(modes.TryTake(out mode, wait));
                Assert.Equal(trigMode, mode.TrigMode);
                Assert.Equal(state, mode.State);
            };
            Assert.True(Controller.IsConnectedToSurvey);

            Controller.StartSurvey();
            // Checked straight after StartSurvey returns, so the unit's mode has changed by the
            // time the command returns.
            Assert.Equal("Manual/Measuring", unitMode());
            pushed(SurveyTrigMode.Manual, SurveyState.Measuring);
            Assert.True(Controller.IsSurveyMeasureOngoing);
            DoseBarInfo bar;
            Assert.True(bars.TryTake(out bar, wait));
            // Peak, level and saturation of the first dose bar the unit pushes while measuring.
            Assert.Equal(new object[] { 0.82f, 0.35f, false }, new object[] { bar.Peak, bar.Level, bar.Saturated });

            Controller.StopSurvey();
            Assert.Equal("Manual/Idle", unitMode());
            pushed(SurveyTrigMode.Manual, SurveyState.Idle);

            Controller.ZeroAdjust();
            Assert.Equal("ZeroAdjust/Measuring", unitMode());
            pushed(SurveyTrigMode.ZeroAdjust, SurveyState.Measuring);
            // Stopping after a zero adjust keeps the ZeroAdjust trigger mode; only the state goes
            // back to Idle.
            Controller.StopSurvey();
            pushed(SurveyTrigMode.ZeroAdjust, SurveyState.Idle);

            Controller.ZeroReset();
            Assert.Equal("ZeroReset/Measuring", unitMode());
            pushed(SurveyTrigMode.ZeroReset, SurveyState.Measuring);
        }

        [Fact]
        public void BuSessions_AreListedAndRead_AndTheChosenMeasurementsAreImported() {
            ConnectOverEthernet();

            // The unit's two sessions, by key.
            Assert.Equal(new[] { "12", "13" }, Controller.GetSessionList().Select(s => s.Key));
            var session = Controller.GetSession("12");
            Assert.Equal("Mas", session.SensorKey);
            Assert.Equal(new[] { "1", "2" }, session.MeasurementIds.Select(m => m.MeasurementId));
            // A failed read is an IOException, which the measurement browser handles, on this link too.
            Assert.ThrowsAny<IOException>(() => Controller.GetSession("99"));
            var done = new ManualResetEvent(false);
            // Subscribed before the retrieval starts, so a fast completion is not missed.
            Controller.TaskCompleted += () => done.Set();

            Controller.RetrieveMeasurements(session.MeasurementIds);

            Assert.True(done.WaitOne(wait));
            // The imported measurements reach the session on the dispatcher after TaskCompleted,
            // so the count is awaited.
            WaitUntil(() => Sessions.Session.Measurements.Count == 2);
            var imported = OnDispatcher(() => Sessions.Session.Measurements.ToList());
            Assert.Equal(new[] { "1", "2" }, imported.Select(m => m.Id));
            Assert.Equal(Sample("sessions/12", "1").Items.Select(i => i.ScaledValue.Value), imported[0].ScaledValues.Select(v => v.Value));
            Assert.Equal("12", imported[0].MeasurementContext.SessionId);
            // After an import, the last imported measurement is the selected one.
            Assert.Same(imported[1], Sessions.SelectedMeasurement);
            // SessionDirty is static, so it reflects every change made since the last session was
            // started or opened.
            Assert.True(X2SessionController.SessionDirty);
        }

        [Fact]
        public void Firmware_IsWrittenWithProgress_TheCheckAndTheLogsAreRead() {
            ConnectOverEthernet();
            // UpdatePossible's Item here is a string saying that the unit accepts an update.
            Assert.Contains("accepts", (string)Controller.UpdatePossible().Item);
            Assert.Equal(File.ReadAllText(Path.Combine(SdkTranslatorTests.DataFolder, "logs", "logcat.txt")), Controller.ReadLogCat());
            // The crash logs must come back byte for byte as the unit's logs.zip.
            Assert.Equal(File.ReadAllBytes(Path.Combine(SdkTranslatorTests.DataFolder, "logs", "logs.zip")), Controller.ReadCrashLogs().ToArray());

            // 5000 bytes cycling through 0 to 255, since the byte cast keeps the low eight bits;
            // e.g. index 300 gives 44.
            var image = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);
            // A ConcurrentQueue, because progress may be reported from another thread than the one
            // enqueuing or reading.
            var progress = new ConcurrentQueue<int>();
            var done = new ManualResetEvent(false);
            Controller.ProgressChanged += progress.Enqueue;
            Controller.TaskCompleted += () => done.Set();

            Controller.UpdateFirmwareVersion(new FileStream(file, FileMode.Open));

            Assert.True(done.WaitOne(wait));
            // At least one progress report must arrive within the wait; it is not required to
            // arrive before TaskCompleted.
            Assert.True(SpinWait.SpinUntil(() => !progress.IsEmpty, wait));
            using (var client = new WebClient()) {
                // Downloads the written file back from the unit over HTTP and compares it with the
                // image.
                Assert.Equal(image, client.DownloadData("http://127.0.0.1:8080/file/mnt/sdcard/update.zip"));
            }
            File.Delete(file);
        }

        [Fact]
        public void AUnitWithAnIncompatiblePcInterfaceGeneration_IsRefusedWithTheControllersMessage() {
            StartOtherUnit(folder => {
                var firmware = Path.Combine(folder, "meta", "BaseUnit", "firmware.xml");
                // Replace does nothing when the text is absent; the unit would then keep
                // generation 4 and no error would arrive.
                File.WriteAllText(firmware, File.ReadAllText(firmware).Replace("pcInterfaceGeneration=\"4\"", "pcInterfaceGeneration=\"2\""));
            });
            Start(ConnectionMode.Normal);
            var errors = new BlockingCollection<string>();
            // Subscribed before ConnectBu, so the error raised during the connection's
            // initialisation is captured.
            Controller.LocalErrorOccurred += errors.Add;

            Controller.ConnectBu("X2 Base Unit – 100002", "127.0.0.1:" + otherPort);

            string error;
            Assert.True(errors.TryTake(out error, wait));
            Assert.Equal(Strings.X2Controller_OnInitCompleted_Base_unit_not_compatible_with_X2_View, error);
            // Refused: the controller must not end in Connected.
            Assert.NotEqual(InstrumentStates.Connected, Controller.InstrumentStatus.InstrumentState);
        }

        [Fact]
        public void ADisconnectInTheMiddleOfATransfer_EndsInTheControllersError() {
            // A unit of its own, so disposing its port later leaves the shared unit running for
            // other tests.
            StartOtherUnit(folder => { });
            ConnectOverBluetooth("X2 Base Unit – 100002", otherPort);
            // Read before the unit goes away, to have the measurement ids to retrieve.
            var session = Controller.GetSession("12");
            var errors = new BlockingCollection<string>();
            Controller.ErrorOccurred += (exception, message) => errors.Add(message);
            // The unit goes away when the transfer reports its first step, before it reads the first measurement.
            Action<int> unitGoes = null;
            // The handler removes itself first, so later reports do not run it again. It closes
            // the unit's port and waits for the controller to see the disconnect, while the
            // transfer waits on it.
            unitGoes = percent => {
                Controller.ProgressChanged -= unitGoes;
                otherFront.Dispose();
                WaitUntil(() => Controller.InstrumentStatus.InstrumentState == InstrumentStates.Disconnected);
            };
            Controller.ProgressChanged += unitGoes;
            var context = SynchronizationContext.Current;
            // Set only around the call that starts the transfer, so the job gets InlineContext,
            // and the test thread's own context comes back afterwards.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            try {
                Controller.RetrieveMeasurements(session.MeasurementIds);
            } finally {
                SynchronizationContext.SetSynchronizationContext(context);
            }

            string error;
            Assert.True(errors.TryTake(out error, wait));
            // The controller's message for measurements lost during a transfer, formatted with 2.
            Assert.Equal(string.Format(Strings.Error_BU_CorruptedMeasurementsDuringTransfer, 2), error);
            // Nothing of the broken transfer reaches the session.
            Assert.Empty(OnDispatcher(() => Sessions.Session.Measurements.ToList()));
        }

        /// <summary>Runs the worker's progress reports on the worker thread, in step with the transfer.</summary>
        private class InlineContext : SynchronizationContext {
            /// <summary>
            /// Runs the callback at once on the posting thread instead of queuing it, so the
            /// transfer cannot go on until the handler, including its wait for the disconnect, has
            /// finished.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) {
                callback(state);
            }
        }
    }
}
