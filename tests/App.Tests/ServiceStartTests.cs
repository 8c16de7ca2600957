/*
 * Starts the licence service in process and as a separate program, checking that it answers HTTP
 * on the port TestService.NewFolder configures and frees that port on Stop. It falls back to the
 * alternative port when the primary is held and exits with code 1 when both are held. It refuses
 * to start without a settings store, and it exits with code 0 on SIGTERM after writing Quartz logs
 * when its switch is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using App.Core;
using Xunit;

namespace App.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void ServiceAnswersOnLoopbackAndStops()
        {
            var port = TestService.NewFolder();
            var service = new LicenseWindowsService(TestService.AppConfig);
            Assert.True(service.Start(null));
            try
            {
                using var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
                Assert.Equal("Distributed License Server", client.GetStringAsync("info").Result);
                Assert.Equal("NoSession", client.GetStringAsync("sessions_state").Result);
            }
            finally
            {
                Assert.True(service.Stop(null));
            }
            // The listener is closed after Stop, so connecting must fail.
            Assert.ThrowsAny<Exception>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public void ServiceTakesTheAlternativePortWhenThePrimaryIsTakenAndFailsWhenBothAre()
        {
            var alternativePort = TestService.FreePort();
            var port = TestService.NewFolder(alternativePort: alternativePort);
            // Holding the primary port forces the service onto the alternative port, on which
            // TestService then reaches it.
            var taken = new TcpListener(IPAddress.Loopback, port);
            taken.Start();
            var alternativeTaken = new TcpListener(IPAddress.Loopback, alternativePort);
            try
            {
                using (var service = new TestService(alternativePort))
                    Assert.Equal("NoSession", service.Send(HttpMethod.Get, "sessions_state"));

                // With both ports held, the program must exit with code 1 within 30 s; it is
                // killed on timeout so no process is left behind.
                alternativeTaken.Start();
                using var program = Process.Start("dotnet", "\"" + typeof(LicenseHost).Assembly.Location + "\"");
                var exited = program.WaitForExit(30000);
                if (!exited) program.Kill();
                Assert.True(exited);
                Assert.Equal(1, program.ExitCode);
            }
            finally
            {
                taken.Stop();
                alternativeTaken.Stop();
            }
        }

        [Fact]
        public void ServiceRefusesToStartWithoutASettingsStore()
        {
            TestService.NewFolder();
            // A file where the stores' folder belongs leaves no store available.
            File.WriteAllText(TestService.AppConfig.AppTitle, string.Empty);

            Assert.ThrowsAny<Exception>(() => new LicenseWindowsService(TestService.AppConfig).Start(null));
        }

        [Fact]
        public void ProgramRunsUntilTerminatedAndItsSwitchTurnsOnQuartzLogs()
        {
            TestService.NewFolder();
            var program = typeof(LicenseHost).Assembly.Location;
            // The -allow-service-logs switch is what turns on the Quartz scheduler lines asserted
            // below.
            var process = Process.Start(new ProcessStartInfo("dotnet", "\"" + program + "\" -allow-service-logs") { RedirectStandardOutput = true });
            var output = new System.Text.StringBuilder();
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();

            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Waits up to 30 s for the line that marks start-up as complete before signalling.
            while (!Text(output).Contains("Discovery listener started.") && DateTime.UtcNow < deadline)
                System.Threading.Thread.Sleep(100);
            // Sends SIGTERM through the kill command, which the program must treat as a normal
            // shutdown.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            Assert.True(process.WaitForExit(15000));

            Assert.Equal(0, process.ExitCode);
            Assert.Contains("Info Quartz Scheduler v.", Text(output));
            // Exactly one log file is written under the Logs folder of the app title folder.
            Assert.Single(Directory.GetFiles(Path.Combine(TestService.AppConfig.AppTitle, "Logs")));
        }

        private static string Text(System.Text.StringBuilder output)
        {
            // The output handler appends on another thread, hence the lock.
            lock (output) return output.ToString();
        }
    }
}
