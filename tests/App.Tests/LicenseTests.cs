/*
 * Exercises licence activation, deactivation, the periodic check and licence file storage. Each
 * test instance starts its own licensing server process from the stubs build on a free loopback
 * port. It collects every line that process prints into a shared list and builds a proxy TOML
 * section pointing at that port, so the service's licensing requests reach it. Tests then poll
 * that list through WaitFor and Served to see which requests arrived and how they were answered.
 * Other tests drive LicenseStorage, the check job and the service directly in the working folder
 * that TestService.NewFolder prepares, and Dispose kills the server process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using App.Core;
using App.Resources;
using DistributedLicense.Configuration;
using DistributedLicense.License;
using DistributedLicense.LicensingAPI;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// The licence jobs against the licensing server's stand-in (a process on 127.0.0.1, reached
    /// through the service's proxy setting), which refuses every request.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// The folder where licence files and validation data live; the tests create it, save into
        /// it and check which files remain.
        /// </summary>
        private static readonly string Title = TestService.AppConfig.AppTitle;
        /// <summary>
        /// Output lines of the licensing process, appended by the output-reader thread while the
        /// test thread reads them, so every access takes lock(served).
        /// </summary>
        private readonly List<string> served = new List<string>();
        private readonly Process licensing;
        private readonly string proxyToml;

        public LicenseTests()
        {
            var port = TestService.FreePort();
            // Goes five levels up from the test's output folder to the repository root.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            // The name of the folder one above the output folder, for example "Debug" for
            // bin/Debug/net10.0, so the server is taken from the same build configuration as the
            // tests.
            var configuration = Path.GetFileName(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..")));
            licensing = Process.Start(new ProcessStartInfo("dotnet")
            {
                ArgumentList = { Path.Combine(root, "stubs", "LicensingServer", "bin", configuration, "net10.0", "LicensingServer.dll"), port.ToString() },
                RedirectStandardOutput = true
            });
            // e.Data can be null when the stream closes; Served skips such lines.
            licensing.OutputDataReceived += (_, e) => { lock (served) served.Add(e.Data); };
            // Reading must begin after the handler is attached, and WaitFor then blocks until the
            // server has printed "listening", so no test sends before it accepts connections.
            licensing.BeginOutputReadLine();
            WaitFor("listening", 1);
            // Handed to TestService.NewFolder so the service sends its licensing traffic through
            // the local server process.
            proxyToml = $"[Proxy]\nUseProxy = true\nUrl = \"127.0.0.1:{port}\"\n";
        }

        [Fact]
        public void ActivationDeactivationAndCheckReachTheLicensingServerAndComeBackWithItsRefusal()
        {
            using var service = new TestService(TestService.NewFolder(proxyToml), TestService.License(2, (1, 2)));
            // The hourly check runs once at start.
            WaitFor("/api/check", 1);

            Assert.Equal("Activation failed: the licensing server did not answer.",
                service.Send(HttpMethod.Post, "activate?code=ABCD-1234&alias=office", HttpStatusCode.BadRequest));
            Assert.Equal("Deactivation failed: the licensing server did not answer.",
                service.Send(HttpMethod.Post, "deactivate?number=42", HttpStatusCode.BadRequest));
            // check_licenses answers only after its check has run, so a second check request must
            // have reached the server by now.
            Assert.Equal("The license check has finished.", service.Send(HttpMethod.Get, "check_licenses"));

            WaitFor("/api/check", 2);
            // Exactly one activation and one deactivation reached the server, each carrying an
            // HMAC Authorization header and answered with 403.
            Assert.Single(Served("POST http://licensing.example/api/activate Authorization: HMAC -> 403"));
            Assert.Single(Served("POST http://licensing.example/api/deactivate Authorization: HMAC -> 403"));
            // A refused check leaves the licence ValidOffline, and its file stays on disk.
            Assert.Contains("\"licenseStatus\":\"ValidOffline\"", service.Send(HttpMethod.Get, "status"));
            Assert.True(File.Exists(Path.Combine(Title, StringTable.GetString84())));
        }

        [Fact]
        public void CheckAppliesTheLocalAndOfflineRulesAndSavesOrDeletesTheFileByIndex()
        {
            // Called for the folder and configuration it writes; the returned port is not needed
            // here.
            TestService.NewFolder(proxyToml);
            // The validation sources that ConnectionHelpers writes last-connection records into;
            // the check compares them.
            var writers = ValidationFactory.CreateValidationSources(Title);
            Directory.CreateDirectory(Title);

            // No last connection: the expiry grace runs to noon the day after expiry.
            LicenseStorage.SaveLicense(Title, "old", 1);
            // The licence expiring today is still ValidOffline, while the one expired two days ago
            // is InvalidExpired. The file saved beforehand at index 1 belonged to the expired
            // licence and is gone, while the valid licence at index 0 has its file.
            Assert.Equal(new[] { LicenseStatus.ValidOffline, LicenseStatus.InvalidExpired }, Check(License(0), License(-2)));
            Assert.True(File.Exists(Path.Combine(Title, StringTable.GetString84())));
            Assert.False(File.Exists(Path.Combine(Title, string.Format(StringTable.GetString90(), 1))));

            // A last connection 31 days back makes a licence that still has 10 days to expiry
            // require revalidation.
            ConnectionHelpers.WriteConnectionInfo(writers, "alias", DateTime.UtcNow.AddDays(-31));
            Assert.Equal(new[] { LicenseStatus.RequiresRevalidation }, Check(License(10)));

            // A last connection in the future marks the date as modified.
            ConnectionHelpers.WriteConnectionInfo(writers, "alias", DateTime.UtcNow.AddDays(1));
            Assert.Equal(new[] { LicenseStatus.InvalidDateModified }, Check(License(10)));

            // Writing a different alias into the first source only leaves the sources disagreeing,
            // which the check reports as InvalidRegistryModified.
            ConnectionHelpers.WriteConnectionInfo(writers.Take(1).ToArray(), "other", DateTime.UtcNow.AddDays(-1));
            Assert.Equal(new[] { LicenseStatus.InvalidRegistryModified }, Check(License(10)));

            // The first three licences reached the server; the last two were refused before it.
            WaitFor("/api/check", 3);
        }

        [Fact]
        public void CheckMapsTheServersErrorsToStatuses()
        {
            TestService.NewFolder();
            // Each tracker's licence number is the numeric value of a reason, and ErrorClient
            // echoes the number back as the reason, so every tracker receives a different error.
            var reasons = new[] { ErrorReason.validation_error, ErrorReason.wrong_number, ErrorReason.not_activated, ErrorReason.hardware_id_changed,
                ErrorReason.license_deleted, ErrorReason.single_seat_denied, ErrorReason.invalid_code };
            var trackers = reasons.Select(reason => new LicenseTracker(new LicenseInfo("l", (int)reason, "hw", null, 1, 1, LicenseStatus.Valid, 30, 365, true, true))).ToList();
            var writers = ValidationFactory.CreateValidationSources(Title);
            Directory.CreateDirectory(Title);
            // One file per tracker index, so the assertion below shows every error status deleting
            // its licence's file.
            for (var i = 0; i < trackers.Count; i++)
                LicenseStorage.SaveLicense(Title, "old", i);

            // The client factory ignores its argument and always returns an ErrorClient.
            new LicenseCheckJob(Title, trackers, _ => new ErrorClient(), writers).Execute(null).Wait();

            // Both validation_error and wrong_number map to InvalidRegistryModified,
            // single_seat_denied to the plain Invalid, and invalid_code to InvalidUnknownError.
            Assert.Equal(new[] { LicenseStatus.InvalidRegistryModified, LicenseStatus.InvalidRegistryModified, LicenseStatus.InvalidNotActive,
                LicenseStatus.InvalidHardwareIdChanged, LicenseStatus.InvalidNotExist, LicenseStatus.Invalid, LicenseStatus.InvalidUnknownError },
                trackers.Select(tracker => tracker.License().LicenseStatus));
            Assert.Empty(Directory.GetFiles(Title));
        }

        [Fact]
        public void StartMigratesAndRenumbersTheLicenceFilesAndDeletesTheUnsignedOnes()
        {
            var port = TestService.NewFolder();
            // Index 7 lies outside the licence folder and 0 and 4 lie inside it. After migration
            // and renumbering, the three files sit in the licence folder at 0, 1 and 2 with no
            // gaps.
            LicenseStorage.SaveLicense(StringTable.GetString71(), Xml("c"), 7);
            Directory.CreateDirectory(Title);
            LicenseStorage.SaveLicense(Title, Xml("a"), 0);
            LicenseStorage.SaveLicense(Title, Xml("b"), 4);

            LicenseStorage.MigrateLicenseFiles(Title);
            LicenseStorage.RenumberLicenseFiles(Title);

            // Migration left no .dat file behind in the working folder.
            Assert.Empty(Directory.GetFiles(".", "*.dat"));
            Assert.Equal(new[] { "license.dat", "license_1.dat", "license_2.dat" }, Directory.GetFiles(Title).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal));
            var licenses = LicenseStorage.LoadLicenses(Title);
            Assert.Equal(new[] { "a", "b", "c" }, licenses.Select(license => license.Id).OrderBy(x => x));
            // Loading parses the XML from Xml, whose single feature has Quantity 2.
            Assert.All(licenses, license => Assert.Equal(2, license.Products[0].Features[0].Quantity));

            var service = new LicenseWindowsService(TestService.AppConfig);
            // Start loads the stored licences, and since none is signed, each is logged as
            // InvalidSignature and deleted, leaving the folder empty.
            service.Start(null);
            try
            {
                using var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
                Assert.Contains("License 3 is invalid (InvalidSignature) and was deleted.", client.GetStringAsync("logs").Result);
            }
            finally
            {
                // Stop runs in finally so a failed assertion does not leave the service holding
                // its port.
                service.Stop(null);
            }
            Assert.Empty(Directory.GetFiles(Title));
        }

        public void Dispose()
        {
            // Kills the server process and waits for its exit so it does not outlive the test.
            licensing.Kill();
            licensing.WaitForExit();
        }

        /// <summary>
        /// Expiry is counted from now, and a negative value yields a licence that has already
        /// expired.
        /// </summary>
        private static LicenseInfo License(int expiresInDays) =>
            new LicenseInfo("l", 1, "hw", DateTimeOffset.UtcNow.AddDays(expiresInDays), 1, 1, LicenseStatus.Valid, 30, 365, true, true);

        /// <summary>An unsigned licence in the form LicenseXmlParser reads.</summary>
        private static string Xml(string id) =>
            $"<License Id=\"{id}\" Number=\"1\" Seats=\"2\" Days=\"365\" DaysToReactivation=\"30\" ExpirationDate=\"2099-01-01\" Version=\"1\">" +
            "<Products><Product Name=\"Product\"><Features><Feature Id=\"1\" Name=\"Feature\" Quantity=\"2\" /></Features></Product></Products></License>";

        /// <summary>Runs the licence check as the trigger and the scheduler build it, over the given licences.</summary>
        private static IEnumerable<LicenseStatus> Check(params LicenseInfo[] licenses)
        {
            // The registry holds the trackers the job reads and updates, and statuses are returned
            // in the order the licences were given.
            var registry = new RouteRegistry();
            registry.SetTrackers(licenses.Select(license => new LicenseTracker(license)).ToList());
            new ScheduledJobFactory(registry, TestService.AppConfig, ServerConfiguration.Generate()).CreateLicenseJob().Execute(null).Wait();
            return registry.GetTrackers().Select(tracker => tracker.License().LicenseStatus).ToList();
        }

        private IEnumerable<string> Served(string text)
        {
            // Returns a copy taken under the lock so callers can enumerate it without holding the
            // lock.
            lock (served) return served.Where(line => line != null && line.Contains(text)).ToList();
        }

        private void WaitFor(string text, int count)
        {
            // Polls every 50 ms for up to 30 s, then asserts the exact count, so an extra matching
            // line also fails. For example, WaitFor("/api/check", 2) passes only after the
            // start-up check and one requested check.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (Served(text).Count() < count && DateTime.UtcNow < deadline)
                System.Threading.Thread.Sleep(50);
            Assert.Equal(count, Served(text).Count());
        }

        /// <summary>Answers every check with an error whose reason is the licence's number.</summary>
        private sealed class ErrorClient : ILicensingApiClient
        {
            public Task<ApiResponse> RequestLicense(int licenseId) =>
                Task.FromResult(new ApiResponse { Status = ResponseStatus.ERROR, ErrorReason = (ErrorReason)licenseId });

            /// <summary>
            /// Only the check path calls RequestLicense(int); the other members throw so any
            /// unexpected call fails the test.
            /// </summary>
            public Task<ApiResponse> RequestLicense(string code) => throw new NotSupportedException();

            public Task<ApiResponse> RevokeLicense(int licenseId) => throw new NotSupportedException();
        }
    }
}
