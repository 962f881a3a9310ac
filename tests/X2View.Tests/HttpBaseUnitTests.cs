/*
 * Checks the SDK's Ethernet side against a VirtualBaseUnit served over loopback.
 * StandInBaseUnitFixture builds the unit from the sample data and exposes it through an HTTP
 * front, a link front and a discovery responder. It also starts the dispatcher thread that
 * connections and discovery are handed. xUnit creates the fixture once for the collection and
 * disposes it after the last test. HttpBaseUnitTests covers a cancelled discovery, a missing file,
 * a unit that goes away while connected and a refused second survey start.
 */
namespace X2View.Tests {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.ObjectModel;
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
            // Discovery answers come from loopback port 30303 under the unit's name.
            discovery = new DiscoveryResponder(unit.Name, new IPEndPoint(IPAddress.Loopback, 30303));
            // The constructor blocks on this event until the new thread has created its
            // dispatcher, so Dispatcher is never null when a test reads it.
            var ready = new ManualResetEvent(false);
            new Thread(() => {
                Dispatcher = Dispatcher.CurrentDispatcher;
                // Running the static constructor here makes it execute on the dispatcher thread,
                // where Dispatcher.CurrentDispatcher is the one just created, instead of on
                // whichever test thread touches the class first.
                RuntimeHelpers.RunClassConstructor(typeof(BtConnectionManager).TypeHandle);
                ready.Set();
                // Run keeps processing queued work until Dispose calls InvokeShutdown;
                // IsBackground keeps the thread from holding the process open.
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.WaitOne();
        }

        public Dispatcher Dispatcher { get; private set; }

        public void Dispose() {
            // InvokeShutdown ends Dispatcher.Run, so the dispatcher thread exits.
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

    /// <summary>
    /// The SDK's Ethernet branches that the domain's instrument tests do not take, against the
    /// stand-in base unit.
    /// </summary>
    [Collection(StandInBaseUnitCollection.Name)]
    public class HttpBaseUnitTests {
        /// <summary>
        /// Upper bound for each wait on the unit, so tests fail rather than hang.
        /// </summary>
        private static readonly TimeSpan wait = TimeSpan.FromSeconds(10);
        private readonly StandInBaseUnitFixture fixture;

        public HttpBaseUnitTests(StandInBaseUnitFixture fixture) {
            this.fixture = fixture;
        }

        [Fact]
        public void Discovery_ACancelledSearchEndsWithoutResult() {
            var discovery = new HttpBaseUnitDiscovery();
            var results = new BlockingCollection<ReadOnlyCollection<IDiscoveredBaseUnit>>();
            // BlockingCollection.Add serves directly as the handler, which lets the test wait for
            // a result with a timeout.
            discovery.SearchFinished += results.Add;

            discovery.StartSearch(fixture.Dispatcher);
            // Cancelling straight after starting must stop the search at once and suppress
            // SearchFinished; three seconds without a result counts as none.
            discovery.CancelSearch();

            Assert.False(discovery.IsSearching);
            ReadOnlyCollection<IDiscoveredBaseUnit> found;
            Assert.False(results.TryTake(out found, TimeSpan.FromSeconds(3)));
        }

        [Fact]
        public void AMissingFile_IsAFileExceptionCausedByTheUnitsNotFound() {
            // Loopback without a port uses 8080, the fixture's HTTP front, which has no session
            // 99.
            var error = Assert.Throws<FileException>(() => new HttpSdkConnection(IPAddress.Loopback).ReadFile("/sessions/99/list.xml"));
            // The 404 is reached through FileException.InnerException, a WebException whose
            // Response is an HttpWebResponse.
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)((WebException)error.InnerException).Response).StatusCode);
        }

        [Fact]
        public void AUnitThatBecomesUnreachable_ClosesTheConnectionOnce() {
            // A private front on port 8081, so disposing it leaves the shared front on 8080 for
            // the other tests.
            var front = new HttpFront(new VirtualBaseUnit(SdkTranslatorTests.DataFolder, VirtualBaseUnit.DefaultName), 8081);
            var connection = new HttpSdkConnection(new Uri("http://127.0.0.1:8081"));
            var closed = 0;
            // Interlocked keeps the count exact whichever thread raises Closed.
            connection.Closed += c => Interlocked.Increment(ref closed);
            connection.Open(fixture.Dispatcher);
            // Disposing the front makes the unit unreachable while the connection is open.
            front.Dispose();

            var end = DateTime.UtcNow + wait;
            while (connection.IsOpen && DateTime.UtcNow < end) {
                Thread.Sleep(50);
            }
            // After the connection reports closed, another half second gives a second Closed time
            // to arrive, so a count of 1 shows it fired only once.
            Thread.Sleep(500);
            Assert.False(connection.IsOpen);
            Assert.Equal(1, closed);
        }

        [Fact]
        public void Survey_ASecondStartIsRefused() {
            var connection = new HttpSdkConnection(IPAddress.Loopback);
            var baseUnit = new BaseUnit(connection);
            var initialized = new ManualResetEvent(false);
            baseUnit.Initialized += () => initialized.Set();
            connection.Open(fixture.Dispatcher);
            try {
                Assert.True(initialized.WaitOne(wait));
                var end = DateTime.UtcNow + wait;
                // The Survey sensor can be listed after Initialized fires, so the test polls the
                // sensor list for it up to the same bound.
                while (!baseUnit.Sensors.Any(s => s.Key == "Survey") && DateTime.UtcNow < end) {
                    Thread.Sleep(50);
                }

                Assert.True(baseUnit.StartRecordSurvey());
                // While a survey recording runs, a second start returns false; stop then succeeds.
                Assert.False(baseUnit.StartRecordSurvey());
                Assert.True(baseUnit.StopRecordSurvey());
            } finally {
                // Disconnect runs in finally so that a failed assert does not leave the shared
                // unit connected for the next test.
                baseUnit.Disconnect();
            }
        }
    }
}
