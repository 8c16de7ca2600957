/*
 * Builds ProgramContext as the tray program does and reads the tooltip of its private tray icon
 * through reflection. Beforehand, each test writes configuration.toml into a fresh working folder
 * and writes the service record as three lines: process id, executable path and working folder.
 * The constructor switches into that folder, and Dispose restores the previous folder and restores
 * the earlier record, or deletes it if there was none.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using DistributedLicense.Configuration;
using Xunit;

namespace DistributedLicense.TrayManager.Tests
{
    // The tray as Program.Main joins it: ProgramContext with configuration.toml in the working folder and the
    // service record that the Topshelf stand-in keeps in the temp folder.
    public class ProgramContextTests : IDisposable
    {
        private static readonly string Record = Path.Combine(Path.GetTempPath(), "topshelf-services", ApplicationConfiguration.SERVICE_NAME);
        private readonly string previousFolder = Environment.CurrentDirectory;
        /// <summary>
        /// Taken when the instance is created, before any test overwrites the record.
        /// </summary>
        private readonly byte[] previousRecord = File.Exists(Record) ? File.ReadAllBytes(Record) : null;

        public ProgramContextTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Record));
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousFolder;
            if (previousRecord != null) File.WriteAllBytes(Record, previousRecord);
            else File.Delete(Record);
        }

        [Fact]
        public void TooltipFollowsTheServersState()
        {
            // Learns a free port by binding port 0 and releasing it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Port and AlternativePort are the same, so the tray reaches the listener on either.
            File.WriteAllText("configuration.toml", $"[Server]\nIP = \"127.0.0.1\"\nPort = {port}\nAlternativePort = {port}\n");
            // The running service is this test process.
            var self = Process.GetCurrentProcess();
            File.WriteAllLines(Record, new[] { self.Id.ToString(), self.MainModule.FileName, Environment.CurrentDirectory });

            using (var server = new HttpListener())
            {
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // Answers sessions_state with "AnySlotUsed" and every other path with "{}". The
                // loop ends when disposing the listener makes GetContext throw.
                Task.Run(() =>
                {
                    while (server.IsListening)
                    {
                        var context = server.GetContext();
                        var body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/sessions_state" ? "AnySlotUsed" : "{}");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                Assert.Equal(ApplicationConfiguration.TITLE + " – some slots are used", Tooltip(new ProgramContext()));
            }
        }

        [Fact]
        public void StoppedServiceThatFailsToStartShowsServiceStopped()
        {
            // The finished process's id no longer belongs to a running service, and the executable
            // path does not exist, so starting the service fails.
            var exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            exited.WaitForExit();
            File.WriteAllLines(Record, new[] { exited.Id.ToString(), "/nonexistent/service", Environment.CurrentDirectory });

            Assert.Equal(ApplicationConfiguration.TITLE + " – service stopped", Tooltip(new ProgramContext()));
        }

        private static string Tooltip(ProgramContext context)
        {
            // The icon is private, so its text is read through reflection before Exit is called to
            // close the context.
            var icon = (NotifyIcon)typeof(ProgramContext).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
            var text = icon.Text;
            context.Exit(null, EventArgs.Empty);
            return text;
        }
    }
}
