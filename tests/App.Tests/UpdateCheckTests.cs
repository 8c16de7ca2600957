/*
 * Tests the update check job against a downloads server process that serves version.txt behind
 * user and password checks. A module initializer fixes the port and host before any code reads
 * them. StartDownloads launches the process, prepares a fresh working folder and copies the
 * credentials there. Poll re-reads a service endpoint until the expected text appears, and
 * UpdateChecker.LatestVersion is static state that the job sets and the tests read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using App.Core;
using Quartz.Impl;
using Quartz.Spi;
using Xunit;

namespace App.Tests
{
    // The update check against the downloads stand-in, run as a process on the port the links point at.
    public class UpdateCheckTests : IDisposable
    {
        /// <summary>
        /// Static because it is set once for the whole assembly, and every downloads process the
        /// tests start reuses it.
        /// </summary>
        private static int downloadsPort;
        /// <summary>
        /// The folder the downloads process serves; tests rewrite version.txt in it to change what
        /// the job sees.
        /// </summary>
        private readonly string served = Directory.CreateTempSubdirectory("downloads").FullName;
        private Process downloads;

        // InstallerConfigurationProvider reads the host once per process, and every service start checks at once.
        [ModuleInitializer]
        internal static void PointDownloadsAtTheStandIn()
        {
            downloadsPort = TestService.FreePort();
            // Must be set before anything reads the host, which is why it runs at module load
            // rather than in a test.
            Environment.SetEnvironmentVariable("DISTRIBUTED_LICENSE_DOWNLOADS_HOST", "http://127.0.0.1:" + downloadsPort);
        }

        [Fact]
        public void NewerVersionIsLoggedAndReportedByStatusToTheServersOwnAddressOnly()
        {
            using var service = new TestService(StartDownloads("9.9.9.9", "updater", "downloads"));

            Poll(service, "logs", "Found new installer version - 9.9.9.9.");
            Assert.Contains("\"newerAppVersion\":\"9.9.9.9\"", service.Send(HttpMethod.Get, "status"));
            using var other = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            other.Connect(IPAddress.Loopback, service.Port);
            other.GetStream().Write("GET /status HTTP/1.0\r\nHost: 127.0.0.1\r\n\r\n"u8);
            Assert.Contains("\"newerAppVersion\":null", new StreamReader(other.GetStream()).ReadToEnd());
        }

        [Fact]
        public void WrongPasswordLogsTheErrorAndTheServiceKeepsGoing()
        {
            using var service = new TestService(StartDownloads("9.9.9.9", "updater", "wrong"));

            // The refused fetch is logged, no version is recorded, and the service still answers.
            Poll(service, "logs", "Failed to fetch installer version from network.");
            Assert.Contains("\"newerAppVersion\":null", service.Send(HttpMethod.Get, "status"));
            Assert.Equal("NoSession", service.Send(HttpMethod.Get, "sessions_state"));
        }

        [Fact]
        public void OnlyAHigherVersionCountsAndNoServerFindsNone()
        {
            // The job as the scheduler builds it, for this service's version 1.0.0.0.
            var factory = new ScheduledJobFactory(null, TestService.AppConfig, null);
            // The third job CreateJobs returns is built through NewJob from a fired-trigger
            // bundle, as the scheduler would build it.
            var (detail, trigger) = factory.CreateJobs()[2];
            var job = factory.NewJob(new TriggerFiredBundle(detail, (IOperableTrigger)trigger, null, false, DateTimeOffset.UtcNow, null, null, null), null);
            StartDownloads("1.0", "updater", "downloads");
            foreach (var (version, newer) in new[] { ("1.0.0.1", true), ("1.0.1", true), ("2.0", true), ("1.0.0.0", false), ("1.0", false), ("0.99.99.99", false) })
            {
                File.WriteAllText(Path.Combine(served, "version.txt"), version);
                job.Execute(null).Wait();
                Assert.Equal(newer ? version : null, UpdateChecker.LatestVersion);
            }

            // Once the downloads process is killed, the job reaches no server and LatestVersion
            // returns to null.
            Dispose();
            job.Execute(null).Wait();
            Assert.Null(UpdateChecker.LatestVersion);
        }

        // The stand-in serving version.txt; a new working folder with the shipped credentials.
        private int StartDownloads(string version, string user, string password)
        {
            File.WriteAllText(Path.Combine(served, "version.txt"), version);
            // Takes the Downloads build folder by swapping the path segment of this test project,
            // keeping the same configuration.
            var dll = Path.Combine(AppContext.BaseDirectory.Replace("tests/App.Tests", "stubs/Downloads"), "Downloads.dll");
            downloads = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, served, user, password, downloadsPort.ToString() }, RedirectStandardOutput = true });
            // Reading the first line blocks until the process announces that it is serving.
            Assert.StartsWith("Downloads stand-in serving", downloads.StandardOutput.ReadLine());
            var port = TestService.NewFolder();
            // File.Copy throws on an existing file, which the fresh folder from NewFolder avoids.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "credentials.json"), "credentials.json");
            return port;
        }

        private static void Poll(TestService service, string path, string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            var body = service.Send(HttpMethod.Get, path);
            // Sends a new request on each pass, sleeping 100 ms, for up to 20 s.
            for (; !body.Contains(text) && DateTime.UtcNow < deadline; body = service.Send(HttpMethod.Get, path))
                System.Threading.Thread.Sleep(100);
            Assert.Contains(text, body);
        }

        public void Dispose()
        {
            downloads?.Kill();
            downloads?.WaitForExit();
            // Cleared so the second Dispose, run by xUnit after a test has already called it, does
            // nothing.
            downloads = null;
        }
    }
}
