/*
 * Runs AppUpdater.dll as a separate process against a Downloads server process that serves a
 * random 300 000-byte installer and version.txt from this test's own folder. Both program paths
 * are derived from the test's build output, so they match its configuration. StartDownloads must
 * run first, because its port is what RunUpdater passes on through the host variable. RunUpdater
 * redirects the updater's temp folder into the test folder and returns its combined output and
 * exit code. Dispose kills the server process and deletes everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace AppUpdater.Tests
{
    // Runs the updater (002) as a process against the downloads stand-in, both built beside this project.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// For an output folder bin/Debug/net10.0 this is bin/Debug, so Configuration is "Debug",
        /// and Root, four levels further up, is the repository root.
        /// </summary>
        private static readonly string ConfigurationDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
        private static readonly string Root = Path.GetFullPath(Path.Combine(ConfigurationDir, "../../../.."));
        private static readonly string Configuration = Path.GetFileName(ConfigurationDir);
        private static readonly string UpdaterDir = Path.Combine(Root, "002_DistributedLicenseAppUpdater", "bin", Configuration, "net10.0");

        private readonly string work = Directory.CreateTempSubdirectory("updater-test").FullName;
        private readonly string served, temp;
        private readonly byte[] installer = new byte[300_000];
        private Process? downloads;

        public UpdaterTests()
        {
            served = Directory.CreateDirectory(Path.Combine(work, "served")).FullName;
            temp = Directory.CreateDirectory(Path.Combine(work, "temp")).FullName;
            // The fixed seed gives the same installer bytes on every run; the download is compared
            // byte for byte.
            new Random(7).NextBytes(installer);
            File.WriteAllBytes(Path.Combine(served, "DistributedLicense_Setup.exe"), installer);
            File.WriteAllText(Path.Combine(served, "version.txt"), "2.5.0");
        }

        [Fact]
        public void DownloadsTheInstallerIntoTempAndRemovesTheCredentials()
        {
            // Uses the credentials shipped beside the updater so the server accepts exactly those.
            var credentials = JsonDocument.Parse(File.ReadAllText(Path.Combine(UpdaterDir, "credentials.json"))).RootElement;
            var (output, _) = RunUpdater(StartDownloads(credentials.GetProperty("User").GetString()!, credentials.GetProperty("Password").GetString()!), "app:2.5.0");

            Assert.Contains("100%", output);
            // The downloaded file carries the requested version in its name.
            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(temp, "DistributedLicense_Setup_2.5.0.exe")));
            // The updater removes the credentials file from temp after downloading.
            Assert.False(File.Exists(Path.Combine(temp, "credentials.json")));
        }

        [Fact]
        public void WithoutArgumentGivesTheUsageLine()
        {
            // With no argument, the updater prints its usage line, exits with 0 and downloads
            // nothing.
            var (output, exitCode) = RunUpdater(StartDownloads("updater", "downloads"));

            Assert.Contains("as the argument required", output);
            Assert.Equal(0, exitCode);
            Assert.Empty(Directory.GetFiles(temp));
        }

        [Fact]
        public void RefusedDownloadGivesTheErrorLineAndFails()
        {
            var (output, exitCode) = RunUpdater(StartDownloads("someone", "else"), "2.5.0");

            // With credentials the server rejects, the 401 is reported, the exit code is non-zero,
            // and the credentials file is still removed.
            Assert.Contains("Downloading of DistributedLicense_Setup_2.5.0.exe failed (The remote server returned an error: (401) Unauthorized.)", output);
            Assert.NotEqual(0, exitCode);
            Assert.False(File.Exists(Path.Combine(temp, "credentials.json")));
        }

        private int StartDownloads(string user, string password)
        {
            // Binds port 0 to learn a free port, then releases it for the server process.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var dll = Path.Combine(Root, "stubs", "Downloads", "bin", Configuration, "net10.0", "Downloads.dll");
            downloads = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, served, user, password, port.ToString() }, RedirectStandardOutput = true })!;
            // Blocks until the server process reports that it is serving.
            Assert.StartsWith("Downloads stand-in serving", downloads.StandardOutput.ReadLine());
            return port;
        }

        private (string output, int exitCode) RunUpdater(int port, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(UpdaterDir, "AppUpdater.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // On Unix, the temp path comes from TMPDIR, so the updater's downloads land in this
            // test's temp folder.
            start.Environment["TMPDIR"] = temp;
            start.Environment["DISTRIBUTED_LICENSE_DOWNLOADS_HOST"] = $"http://127.0.0.1:{port}";
            using var updater = Process.Start(start)!;
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither full pipe can block the child.
            var error = updater.StandardError.ReadToEndAsync();
            var output = updater.StandardOutput.ReadToEnd();
            updater.WaitForExit();
            return (output + error.Result, updater.ExitCode);
        }

        public void Dispose()
        {
            downloads?.Kill();
            downloads?.WaitForExit();
            Directory.Delete(work, true);
        }
    }
}
