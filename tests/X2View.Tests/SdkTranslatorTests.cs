/*
 * Runs the SDK's XML translators over the sample files under stubs/BaseUnit/data, which DataFolder
 * finds by walking up from the test assembly. Sample maps a unit-side path such as
 * /sessions/12/1.xml into that folder. Each test reads a file and checks the model it yields. The
 * settings and survey-mode tests also write a model back to bytes and read it again, checking that
 * writing keeps what reading needs. The last test shows which exception a translator raises on
 * input it cannot use.
 */
namespace X2View.Tests {
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using X2Sdk.Models;
    using X2Sdk.Translators;
    using Xunit;

    /// <summary>The SDK's translators on the stand-in base unit's sample files.</summary>
    public class SdkTranslatorTests {
        /// <summary>The stand-in base unit's data folder, found above the test assembly.</summary>
        internal static string DataFolder {
            get {
                // Starts at the test assembly's folder and moves up one parent at a time until the
                // data folder exists below it; the search runs again on every get.
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "BaseUnit", "data"))) {
                    dir = dir.Parent;
                }
                return Path.Combine(dir.FullName, "stubs", "BaseUnit", "data");
            }
        }

        private static byte[] Sample(string virtualPath) {
            // TrimStart drops the leading slash; Path.Combine would otherwise treat the second
            // part as rooted and ignore DataFolder.
            return File.ReadAllBytes(Path.Combine(DataFolder, virtualPath.TrimStart('/')));
        }

        [Fact]
        public void Measurement_ReadsValuesDigitsWaveformErrorsAndContext() {
            var m = new MeasurementTranslator().ReadBytes(Sample("/sessions/12/1.xml"));

            Assert.Equal("1", m.Id);
            Assert.Equal(MeasurementType.Completed, m.Type);
            Assert.Equal("Mas", m.SensorKey);
            Assert.Null(m.Error);
            var dose = m.Items.First(i => i.Key == "Dose");
            // Scaled and unscaled forms of one reading: 125.4 µGy is 0.0001254 Gy.
            Assert.Equal(125.4m, dose.ScaledValue.Value);
            Assert.Equal(3, dose.ScaledValue.Digits);
            Assert.Equal("µGy", dose.ScaledValue.Unit);
            Assert.Equal(0.0001254m, dose.UnscaledValue.Value);
            Assert.Null(dose.Waveform);
            // DoseRate carries a waveform of 10 samples, with sample rate 500 and time origin -2.
            var rate = m.Items.First(i => i.Key == "DoseRate").Waveform;
            Assert.Equal(500f, rate.SampleRate);
            Assert.Equal(-2f, rate.TimeOrigin);
            Assert.Equal(10, rate.Samples.Length);
            Assert.Equal(1.3f, rate.Samples[3]);
            var kvp = m.Items.First(i => i.Key == "Kvp");
            // An item in error keeps its unit but has no value or digit count.
            Assert.Equal("UnderRange", kvp.Error.Name);
            Assert.Null(kvp.ScaledValue.Value);
            Assert.Null(kvp.ScaledValue.Digits);
            Assert.Equal("kV", kvp.ScaledValue.Unit);
            Assert.True(m.HasBaseUnitContext);
            Assert.Equal("12", m.BaseUnitContext.SessionId);
            Assert.Equal(1, m.BaseUnitContext.SessionIndex);
            Assert.Equal(new[] { "Beam filter", "Trigger delay" }, m.Settings.Select(s => s.Name));
            Assert.Equal("Phantom at 100 cm", m.Metadata.Children.Single(c => c.Key == "Notes").Text);
            Assert.False(m.Metadata.Children.First().HasChildren);

            // A measurement from /measurements rather than from a session has no session context.
            Assert.False(new MeasurementTranslator().ReadBytes(Sample("/measurements/2.xml")).HasBaseUnitContext);
        }

        [Fact]
        public void SensorSettings_ChangedSettingsAreWrittenAndReadBack() {
            var translator = new SensorSettingsTranslator();
            var settings = translator.ReadBytes(Sample("/settings/probesettings.xml"));
            Assert.Equal("Mas", settings.SensorKey);
            Assert.Equal(new[] { "AutoReset", "Filter", "TriggerDelay" }, settings.Keys);
            Assert.True(settings.HasBooleanSetting("AutoReset"));
            // HasBooleanSetting is false for Filter because Filter is an enum setting, although
            // the key exists.
            Assert.False(settings.HasBooleanSetting("Filter"));
            Assert.Equal("Al", settings.EnumSetting("Filter").Value.Key);
            Assert.Equal(1000.0, settings.RangeSetting("TriggerDelay").Max);

            settings.BooleanSettings.First(s => s.Key == "AutoReset").Value = false;
            var filter = settings.EnumSettings.First(s => s.Key == "Filter");
            filter.Value = filter.Entries.First(e => e.Key == "Cu");
            settings.RangeSettings.First(s => s.Key == "TriggerDelay").Value = 120.5;

            // Write then read back: the changed boolean, enum choice and range value must survive,
            // along with the keys, entry names and range limits.
            var back = translator.ReadBytes(translator.WriteBytes(settings));
            Assert.Equal(settings.Keys, back.Keys);
            Assert.False(back.BooleanSetting("AutoReset").Value);
            Assert.Equal("Cu", back.EnumSetting("Filter").Value.Key);
            Assert.Equal(new[] { "Aluminium", "Copper" }, back.EnumSetting("Filter").Entries.Select(e => e.Name));
            var delay = back.RangeSetting("TriggerDelay");
            // Min, max, step and the new value, in that order.
            Assert.Equal(new[] { 0.0, 1000.0, 10.0, 120.5 }, new[] { delay.Min, delay.Max, delay.Step, delay.Value });
            Assert.Equal("ms", delay.Unit);
        }

        [Fact]
        public void SessionList_AndOneSession() {
            var list = new SessionListTranslator().ReadBytes(Sample("/sessions/list.xml"));
            // Sessions come back keyed by id, in file order, each with a DateTime as its value.
            Assert.Equal(new[] { "12", "13" }, list.Select(s => s.Key));
            Assert.Equal(new DateTime(2026, 11, 30, 9, 12, 0), list[0].Value);

            var session = new MeasurementSessionTranslator().ReadBytes(Sample("/sessions/12/list.xml"));
            Assert.Equal("12", session.Id);
            Assert.Equal(new DateTime(2026, 11, 30, 9, 40, 0), session.StopDate);
            Assert.Equal("R/F", session.SensorName);
            // A session lists its measurement ids, which name the files beside list.xml, such as
            // 1.xml.
            Assert.Equal(new[] { "1", "2" }, session.Measurements);
        }

        [Fact]
        public void ProbeStateAndSurveyMode() {
            var state = new SensorStateTranslator().ReadBytes(Sample("/probestate/Survey.xml"));
            Assert.Equal("Survey", state.Key);
            Assert.Equal(SensorType.Intermittent, state.Type);
            Assert.Equal(SensorStatus.Ready, state.Status);

            var translator = new SurveyModeTranslator();
            var mode = translator.ReadBytes(Sample("/settings/surveymode.xml"));
            Assert.Equal(SurveyTrigMode.Manual, mode.TrigMode);
            Assert.Equal(SurveyState.Idle, mode.State);
            // The round trip uses values other than those in the sample file, so a writer that
            // ignored the model would fail.
            var back = translator.ReadBytes(translator.WriteBytes(new SurveyMode(SurveyTrigMode.ZeroAdjust, SurveyState.Measuring)));
            Assert.Equal(SurveyTrigMode.ZeroAdjust, back.TrigMode);
            Assert.Equal(SurveyState.Measuring, back.State);
        }

        [Fact]
        public void FileThatDoesNotParse_Throws() {
            // A plain text log is not XML at all, so the XML reader throws before any translation.
            Assert.Throws<XmlException>(() => new MeasurementTranslator().ReadBytes(Sample("/logs/logcat.txt")));
            // Well-formed, but another file: the probestate translator refuses a measurement.
            Assert.Throws<FormatException>(() => new SensorStateTranslator().ReadBytes(Sample("/measurements/1.xml")));
        }
    }
}
