using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using App.Core;
using DistributedLicense.Session;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl.Matchers;
using Xunit;

namespace App.Tests
{
    public class ClientSessionTests
    {
        [Fact]
        public void BookRefreshAndCloseASeat()
        {
            using var service = new TestService(TestService.License(2, (1, 2)));

            var reply = Book(service, "a", "1");
            // RSA-wrapped time, IV and key, then the AES-encrypted reply; only the client apps can read it.
            var parts = reply.Split(';');
            Assert.Equal(4, parts.Length);
            // 256 bytes is one block of a 2048-bit RSA key, so each of the three wrapped values is
            // exactly one RSA block.
            Assert.All(parts.Take(3), part => Assert.Equal(256, Convert.FromBase64String(part).Length));
            Assert.NotEmpty(Convert.FromBase64String(parts[3]));

            var manager = Status(service)["managers"][0];
            Assert.Equal("Product", (string)manager["productName"]);
            var session = manager["sessions"].Single();
            Assert.Equal("a", (string)session["state"]["context"]["alias"]);
            Assert.Equal("Feature 1", (string)session["featuresStr"]);
            Assert.Equal("Feature 1 1 2", Features(manager));
            var id = (string)session["state"]["id"];

            Assert.Equal("[{\"licenseId\":\"lic-2\",\"number\":\"2a\",\"productName\":\"Product\"}]", service.Send(HttpMethod.Get, "sessions"));

            service.Send(HttpMethod.Post, "update?session=" + id);
            // A refresh that names an unknown session should be answered with 400, not ignored.
            service.Send(HttpMethod.Post, "update?session=unknown", HttpStatusCode.BadRequest);

            service.Send(HttpMethod.Post, "close?session=" + id);
            manager = Status(service)["managers"][0];
            Assert.Empty(manager["sessions"]);
            Assert.Equal("Feature 1 2 2", Features(manager));
        }

        [Fact]
        public void SessionsStateFollowsTheSeatsAndRejections()
        {
            using (var empty = new TestService())
                Assert.Equal("NoSession", empty.Send(HttpMethod.Get, "sessions_state"));

            using var service = new TestService(TestService.License(2, (1, 1)));
            Assert.Equal("NoSlotUsed", service.Send(HttpMethod.Get, "sessions_state"));
            Book(service, "a", "1");
            Assert.Equal("AnySlotUsed", service.Send(HttpMethod.Get, "sessions_state"));
            // An empty features value books a seat without taking any feature use.
            Book(service, "b", "");
            Assert.Equal("AllSlotsUsed", service.Send(HttpMethod.Get, "sessions_state"));

            Book(service, "c", "", HttpStatusCode.Forbidden);
            Assert.Equal("TooManyDevices", service.Send(HttpMethod.Get, "sessions_state"));

            // A free seat, but feature 1 has no uses left.
            service.Send(HttpMethod.Post, "close?session=" + SessionState.ComputeSessionId("b", "127.0.0.1"));
            // Feature 1 has a maximum of 1 and "a" still holds it, so "b" is refused with it and
            // admitted without it.
            Book(service, "b", "1", HttpStatusCode.Forbidden);
            Book(service, "b", "");
        }

        [Fact]
        public void FeaturesShowWhatIsLeftAndWhoHoldsIt()
        {
            // There are three seats, feature 1 with 2 uses and feature 2 with 5. "a" takes one of
            // each and "b" takes feature 1, which leaves 0/2 held by a,b and 4/5 held by a.
            using var service = new TestService(TestService.License(3, (1, 2), (2, 5)));
            Book(service, "a", "1;2");
            Book(service, "b", "1");

            Assert.Equal("1 Feature 1 0/2 a,b|2 Feature 2 4/5 a", FeatureList(service, "c"));
            // The caller's own session is released first.
            Assert.Equal("1 Feature 1 1/2 b|2 Feature 2 5/5 ", FeatureList(service, "a"));
        }

        [Fact]
        public void BlockadeRefusesAnAddressAndSurvivesARestart()
        {
            // Both TestService instances are built with the same port that NewFolder returned, so
            // the second one should read back the blockade the first one saved.
            var port = TestService.NewFolder();
            using (var service = new TestService(port, TestService.License(1)))
            {
                service.Send(HttpMethod.Post, "blockade?ipaddress=127.0.0.1&alias=pc");
                Book(service, "a", "", HttpStatusCode.Forbidden);
            }

            using (var service = new TestService(port, TestService.License(1)))
            {
                Assert.Equal("[{\"ipAddress\":\"127.0.0.1\",\"lastAlias\":\"pc\"}]", service.Send(HttpMethod.Get, "blockade"));
                service.Send(HttpMethod.Post, "unblock?ipaddress=127.0.0.1");
                Assert.Equal("[]", service.Send(HttpMethod.Get, "blockade"));
                Book(service, "a", "");
            }
        }

        [Fact]
        public void ExpiryJobRemovesSessionsNotRefreshedForTwoMinutes()
        {
            // A back-dated session should be removed by the expiry job, which frees its seat and
            // its feature use.
            using var service = new TestService(TestService.License(1, (1, 1)));
            Book(service, "a", "1");
            var tracker = Trackers(service.Host).Single();
            // Age sets the last refresh three minutes back, past the two-minute limit named by the
            // test.
            Age(tracker.FindSession(SessionState.ComputeSessionId("a", "127.0.0.1")));

            // The job is looked up by its type and run at once, so the test does not wait for its
            // schedule.
            var scheduler = Field<IScheduler>(service.Host, "scheduler");
            var job = scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).Result
                .Single(key => scheduler.GetJobDetail(key).Result.JobType == typeof(RemoveInactiveSessionsJobWrapper));
            scheduler.TriggerJob(job).Wait();

            // The job runs on a scheduler thread, so the test polls for up to 10 seconds until the
            // tracker has no sessions.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (tracker.ActiveSessionCount > 0 && DateTime.UtcNow < deadline)
                System.Threading.Thread.Sleep(100);
            Assert.Equal("NoSlotUsed", service.Send(HttpMethod.Get, "sessions_state"));
            Assert.Equal("Feature 1 1 1", Features(Status(service)["managers"][0]));
        }

        [Fact]
        public void DiscoveryAnswersTheSenderOverTcp()
        {
            // Each case sends a UDP datagram to the service port and expects a TCP connection back
            // on the listener, with the reply bytes.
            using var service = new TestService(TestService.License(1));

            // The answer goes to the datagram's sender (127.0.0.1), not to the address it names.
            var listener = new TcpListener(IPAddress.Loopback, TestService.FreePort());
            Assert.Equal("127.0.0.1:" + service.Port, Encoding.ASCII.GetString(Discover(service, listener,
                Encoding.ASCII.GetBytes("DISCOVER|127.0.0.2|" + ((IPEndPoint)listener.LocalEndpoint).Port))));

            // A 4-byte datagram is expected to be answered on the fixed port 8092 with the 4 bytes
            // of the service's loopback address.
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, Discover(service, new TcpListener(IPAddress.Loopback, 8092), new byte[] { 127, 0, 0, 2 }));
        }

        [Fact]
        public void SeatsAreCountedAndAnExpiredSessionMakesRoom()
        {
            // The license has one seat and feature 1 with 2 uses. After "a" registers, a booking
            // with no features has no seat left.
            var tracker = new LicenseTracker(TestService.License(1, (1, 2)));
            var a = Session("a", 1);
            tracker.RegisterSession(a);
            Assert.False(tracker.CanAdmit(new int[0]));

            // The same alias and address is a refresh: it takes no seat and moves the feature use.
            Assert.True(tracker.CanAdmit(new[] { 1 }, Session("a", 1)));
            // After the refresh "a" holds no feature, so the count stays 1 and feature 1 is back
            // to 2 of 2.
            tracker.RegisterSession(Session("a"));
            Assert.Equal(1, tracker.ActiveSessionCount);
            Assert.Equal(2, tracker.GetFeatureStates().Single().Quantity);

            // Once "a" is three minutes old its seat counts as free, and registering "b" replaces
            // it as the only session.
            Age(a);
            Assert.True(tracker.CanAdmit(new[] { 1 }));
            tracker.RegisterSession(Session("b", 1));
            Assert.Equal("b", tracker.GetState().sessions.Single().Context.Alias);
            Assert.Equal(1, tracker.ActiveSessionCount);
        }

        [Fact]
        public void FeatureUsesCarryAcrossANewLicense()
        {
            // "a" holds 1 of 2 uses. A new maximum of 5 should leave 5 - 1 = 4, and a maximum of 1
            // should leave 0, which refuses the feature. Removing "a" should give that use back,
            // leaving 1.
            var tracker = new LicenseTracker(TestService.License(2, (1, 2)));
            tracker.RegisterSession(Session("a", 1));

            tracker.SetLicense(TestService.License(2, (1, 5)));
            Assert.Equal(4, tracker.GetFeatureStates().Single().Quantity);
            tracker.SetLicense(TestService.License(2, (1, 1)));
            Assert.Equal(0, tracker.GetFeatureStates().Single().Quantity);
            Assert.False(tracker.CanAdmit(new[] { 1 }));

            tracker.RemoveSession(SessionState.ComputeSessionId("a", "127.0.0.1"));
            Assert.Equal(1, tracker.GetFeatureStates().Single().Quantity);
        }

        [Fact]
        public void FeatureStatesAreReadWhileSessionsComeAndGo()
        {
            // One task registers 20000 sessions while the test thread keeps reading the feature
            // states, and every read must stay within 0 to 100.
            var tracker = new LicenseTracker(TestService.License(100, (1, 100)));
            var sessions = Task.Run(() =>
            {
                for (var i = 0; i < 20000; i++)
                {
                    tracker.RegisterSession(Session("s" + i, 1));
                    // Each new session removes the one ten places earlier, so at the end s19990 to
                    // s19999 remain and the expected quantity is 100 - 10 = 90.
                    if (i >= 10) tracker.RemoveSession(SessionState.ComputeSessionId("s" + (i - 10), "127.0.0.1"), silent: true);
                }
            });
            while (!sessions.IsCompleted)
                Assert.InRange(tracker.GetFeatureStates().Single().Quantity, 0, 100);
            sessions.Wait();

            Assert.Equal(100 - tracker.ActiveSessionCount, tracker.GetFeatureStates().Single().Quantity);
        }

        [Fact]
        public void SessionsStateIsTheHighestStateOfAllLicenses()
        {
            // The handler is expected to report the highest state over all trackers: a free
            // tracker next to a full one gives AllSlotsUsed.
            var full = new LicenseTracker(TestService.License(1));
            full.RegisterSession(Session("a"));
            var free = new LicenseTracker(TestService.License(2));
            Assert.Equal("AllSlotsUsed", new SessionStateHandler(new[] { free, full }).Handle(null).Content());

            // Feature 9 is not in the free tracker's license, so this CanAdmit is refused, and
            // that refusal should lift the combined state to TooManyDevices.
            free.CanAdmit(new[] { 9 });
            Assert.Equal("TooManyDevices", new SessionStateHandler(new[] { free, full }).Handle(null).Content());
        }

        /// <summary>
        /// Feature ids are separated by ";". Computer and user are fixed, and the reply status is
        /// asserted against the expected one.
        /// </summary>
        private static string Book(TestService service, string alias, string features, HttpStatusCode expected = HttpStatusCode.OK)
        {
            return service.Send(HttpMethod.Post, $"book?alias={alias}&features={features}&computer=pc&user=u", expected);
        }

        private static JObject Status(TestService service) => JObject.Parse(service.Send(HttpMethod.Get, "status"));

        /// <summary>
        /// Each feature becomes "name quantity maxQuantity", joined by "|", such as "Feature 1 1
        /// 2".
        /// </summary>
        private static string Features(JToken manager) => string.Join("|", manager["features"].Select(f => $"{f["name"]} {f["quantity"]} {f["maxQuantity"]}"));

        private static string FeatureList(TestService service, string alias) => string.Join("|", JArray.Parse(service.Send(HttpMethod.Get, "features?alias=" + alias))
            .Select(f => $"{f["id"]} {f["name"]} {f["quantity"]}/{f["maxQuantity"]} {string.Join(",", f["aliases"])}"));

        private static SessionState Session(string alias, params int[] features) => new SessionState(new SessionStateContext(alias, IPAddress.Loopback, features));

        /// <summary>
        /// The refresh date is written through reflection, three minutes before now.
        /// </summary>
        private static void Age(SessionState session) => typeof(SessionState).GetProperty(nameof(SessionState.LastRefreshDate)).SetValue(session, DateTime.UtcNow.AddMinutes(-3));

        /// <summary>
        /// Reads a non-public instance field by name. A wrong name makes GetField return null, and
        /// GetValue then throws.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);

        private static IReadOnlyList<LicenseTracker> Trackers(LicenseHost host) => Field<RouteRegistry>(host, "routeRegistry").GetTrackers();

        private static byte[] Discover(TestService service, TcpListener listener, byte[] datagram)
        {
            // The listener starts before the datagram is sent, so that the service's answering
            // connection can be accepted.
            listener.Start();
            try
            {
                using var udp = new UdpClient();
                udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, service.Port));
                var accept = listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(10000));
                using var client = accept.Result;
                var buffer = new byte[64];
                var read = 0;
                // Reading stops when the service closes the connection (Read returns 0) or when
                // all 64 bytes are filled.
                for (int n; (n = client.GetStream().Read(buffer, read, buffer.Length - read)) > 0;)
                    read += n;
                return buffer.Take(read).ToArray();
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails, which matters
                // for the fixed port 8092.
                listener.Stop();
            }
        }
    }
}
