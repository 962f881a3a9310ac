namespace X2View.Tests {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Threading;
    using X2BaseUnit;
    using X2Sdk.Connections;
    using X2Sdk.Devices;
    using X2Sdk.Discovery;
    using X2Sdk.Exceptions;
    using X2Sdk.Interfaces;
    using X2Sdk.Models;
    using X2Sdk.Translators;
    using Xunit;

    /// <summary>
    /// One stand-in base unit for all tests that talk to it: HttpSdkConnection(IPAddress) always
    /// uses port 8080, and the Bluetooth stand-in is pointed at its link port 9001 (App.config).
    /// Also runs a dispatcher thread for the SDK's events; the Bluetooth connection manager, a
    /// singleton, takes that dispatcher.
    /// </summary>
    public sealed class StandInBaseUnitFixture : IDisposable {
        private readonly HttpFront http;
        private readonly LinkFront link;
        private readonly DiscoveryResponder discovery;

        public StandInBaseUnitFixture() {
            var unit = new VirtualBaseUnit(SdkTranslatorTests.DataFolder, VirtualBaseUnit.DefaultName);
            http = new HttpFront(unit, 8080);
            link = new LinkFront(unit, LinkFront.DefaultPort);
            discovery = new DiscoveryResponder(unit.Name, new IPEndPoint(IPAddress.Loopback, 30303));
            var ready = new ManualResetEvent(false);
            new Thread(() => {
                Dispatcher = Dispatcher.CurrentDispatcher;
                RuntimeHelpers.RunClassConstructor(typeof(BtConnectionManager).TypeHandle);
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
        }

        public Dispatcher Dispatcher { get; private set; }

        public void Dispose() {
            Dispatcher.InvokeShutdown();
            http.Dispose();
            link.Dispose();
            discovery.Dispose();
        }
    }

    [CollectionDefinition(Name)]
    public class StandInBaseUnitCollection : ICollectionFixture<StandInBaseUnitFixture> {
        public const string Name = "Stand-in base unit";
    }

    /// <summary>The SDK's Ethernet jobs against the stand-in base unit.</summary>
    [Collection(StandInBaseUnitCollection.Name)]
    public class HttpBaseUnitTests : IDisposable {
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(10);
        private readonly StandInBaseUnitFixture fixture;
        private readonly List<BaseUnit> opened = new List<BaseUnit>();

        public HttpBaseUnitTests(StandInBaseUnitFixture fixture) {
            this.fixture = fixture;
        }

        public void Dispose() {
            foreach (var baseUnit in opened) {
                baseUnit.Disconnect();
            }
        }

        /// <summary>Opens a base unit as the program does and waits until it and its sensors are ready.</summary>
        private BaseUnit Open() {
            var connection = new HttpSdkConnection(IPAddress.Loopback);
            var baseUnit = new BaseUnit(connection);
            opened.Add(baseUnit);
            var initialized = new ManualResetEvent(false);
            var connected = new ConcurrentQueue<string>();
            baseUnit.Initialized += () => initialized.Set();
            baseUnit.SensorConnected += sensor => connected.Enqueue(sensor.Key);
            connection.Open(fixture.Dispatcher);
            Assert.True(initialized.WaitOne(wait));
            WaitFor(() => connected.Count == 2);
            Assert.Equal(new[] { "Mas", "Survey" }, connected.OrderBy(k => k));
            return baseUnit;
        }

        private static void WaitFor(Func<bool> condition) {
            var end = DateTime.UtcNow + wait;
            while (!condition() && DateTime.UtcNow < end) {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void Discovery_FindsTheUnitByName_AndACancelledSearchEndsWithoutResult() {
            var discovery = new HttpBaseUnitDiscovery();
            var results = new BlockingCollection<ReadOnlyCollection<IDiscoveredBaseUnit>>();
            discovery.SearchFinished += results.Add;

            discovery.StartSearch(fixture.Dispatcher);
            Assert.True(discovery.IsSearching);
            ReadOnlyCollection<IDiscoveredBaseUnit> found;
            Assert.True(results.TryTake(out found, wait));
            Assert.False(discovery.IsSearching);
            var unit = (HttpDiscoveredBaseUnit)found.Single();
            Assert.Equal("X2 Base Unit – 100001", unit.Name);
            Assert.Equal(IPAddress.Loopback, unit.Address);

            discovery.StartSearch(fixture.Dispatcher);
            discovery.CancelSearch();
            Assert.False(discovery.IsSearching);
            Assert.False(results.TryTake(out found, TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void Open_ReadsIdentityAndFirmware_AndConnectsTheSensorsOfTheData() {
            var baseUnit = Open();

            Assert.Equal("X2 Base Unit – 100001", baseUnit.Identity.Name);
            Assert.Equal("100001", baseUnit.Identity.SerialNumber);
            Assert.Equal(4, baseUnit.Firmware.PcInterfaceGeneration);
            var mas = baseUnit.Sensors.Single(s => s.Key == "Mas");
            Assert.Equal(SensorType.Continuous, mas.Type);
            Assert.Equal(SensorStatus.Ready, mas.Status);
            Assert.Equal(new[] { "Dose", "DoseRate", "ExposureTime", "Kvp" }, mas.PanelLayout.Keys);
            Assert.IsType<SurveySensor>(baseUnit.Sensors.Single(s => s.Key == "Survey"));
        }

        [Fact]
        public void StoreMeasurement_LeadsToMeasurementReceivedWithTheSamplesValues() {
            var baseUnit = Open();
            var received = new BlockingCollection<Measurement>();
            baseUnit.MeasurementReceived += received.Add;

            Assert.True(baseUnit.StoreMeasurement());

            Measurement measurement;
            Assert.True(received.TryTake(out measurement, wait));
            var sample = Directory.GetFiles(Path.Combine(SdkTranslatorTests.DataFolder, "measurements"))
                .Select(f => new MeasurementTranslator().ReadBytes(File.ReadAllBytes(f)))
                .Single(m => m.Id == measurement.Id);
            Assert.Equal(sample.Items.Select(i => i.ScaledValue.Value), measurement.Items.Select(i => i.ScaledValue.Value));
            Assert.Equal("Tube voltage", baseUnit.UnitsKeyValue["Kvp"]);
        }

        [Fact]
        public void StoredSessions_AreListedAndRead() {
            var baseUnit = Open();

            Assert.Equal(new[] { "12", "13" }, baseUnit.ReadSessionList().Select(s => s.Key));
            var session = baseUnit.ReadSession("12");
            Assert.Equal(new[] { "1", "2" }, session.Measurements);
            var measurement = baseUnit.ReadMeasurement(session.Id, session.Measurements.First());
            Assert.Equal(125.4m, measurement.Items.First().ScaledValue.Value);
            var error = Assert.Throws<FileException>(() => baseUnit.ReadSession("99"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)((WebException)error.InnerException).Response).StatusCode);
        }

        [Fact]
        public void SensorSettings_WrittenAreReadBack_AndPushedToTheSensor() {
            var baseUnit = Open();
            var mas = baseUnit.Sensors.Single(s => s.Key == "Mas");
            var pushed = new ManualResetEvent(false);
            mas.PropertyChanged += (sender, e) => { if (e.PropertyName == Sensor.SettingsPropertyName) pushed.Set(); };

            var settings = baseUnit.SensorSettings;
            var autoReset = !settings.BooleanSetting("AutoReset").Value;
            var delay = settings.RangeSetting("TriggerDelay").Value + 10;
            settings.BooleanSettings.First(s => s.Key == "AutoReset").Value = autoReset;
            settings.RangeSettings.First(s => s.Key == "TriggerDelay").Value = delay;
            baseUnit.SensorSettings = settings;

            var readBack = baseUnit.SensorSettings;
            Assert.Equal(autoReset, readBack.BooleanSetting("AutoReset").Value);
            Assert.Equal(delay, readBack.RangeSetting("TriggerDelay").Value);
            Assert.True(pushed.WaitOne(wait));
            Assert.Equal(autoReset, mas.Settings.BooleanSetting("AutoReset").Value);
        }

        [Fact]
        public void Survey_StartsAndStops_ThroughTheSurveySensor() {
            var baseUnit = Open();
            var survey = (SurveySensor)baseUnit.Sensors.Single(s => s.Key == "Survey");
            var modes = new BlockingCollection<SurveyMode>();
            var scales = new BlockingCollection<SurveyScale>();
            survey.SurveyModeChanged += args => { if (args.IsFromBu) modes.Add(args.SurveyMode); };
            survey.SurveyScaleChanged += scales.Add;
            Assert.Equal(SurveyState.Idle, survey.SurveyMode.State);
            Assert.False(baseUnit.StopRecordSurvey());

            Assert.True(baseUnit.StartRecordSurvey());
            Assert.False(baseUnit.StartRecordSurvey());
            SurveyMode mode;
            SurveyScale scale;
            Assert.True(modes.TryTake(out mode, wait));
            Assert.Equal(SurveyState.Measuring, mode.State);
            Assert.True(scales.TryTake(out scale, wait));
            Assert.Equal(0.82f, scale.Peak);

            Assert.True(baseUnit.StopRecordSurvey());
            Assert.True(modes.TryTake(out mode, wait));
            Assert.Equal(SurveyState.Idle, mode.State);
        }
    }
}
