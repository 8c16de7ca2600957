using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using App.Core;
using App.Resources;
using DistributedLicense.Configuration;
using DistributedLicense.License;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>
    /// Runs the service in this process, in a working folder of its own, joined as
    /// LicenseWindowsService joins it, with the licences a test holds in memory.
    /// </summary>
    internal sealed class TestService : IDisposable
    {
        public static readonly ApplicationConfiguration AppConfig = new ApplicationConfiguration(
            StringTable.GetString42(), ApplicationConfiguration.TITLE, ApplicationConfiguration.SERVICE_NAME, typeof(LicenseHost).Assembly);

        public readonly int Port;
        public readonly LicenseHost Host;
        public readonly HttpClient Client;

        public TestService(params LicenseInfo[] licenses) : this(NewFolder(), licenses)
        {
        }

        public TestService(int port, params LicenseInfo[] licenses)
        {
            Port = port;
            Host = new LicenseHost(AppConfig, ServerConfiguration.Generate())
                .ConfigureLogging("test")
                .VerifyLicenseFiles()
                .ReportLicenses(licenses)
                .RecoverPasswordFile()
                .StartScheduler()
                .StartServer()
                .StartDiscovery();
            Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
        }

        /// <summary>
        /// A new working folder holding a configuration.toml that binds 127.0.0.1 on free ports;
        /// returns the primary port.
        /// </summary>
        public static int NewFolder(string extraToml = "", int alternativePort = 0)
        {
            var folder = Path.Combine(Path.GetTempPath(), "dl-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            var port = FreePort();
            File.WriteAllText("configuration.toml", $"[Server]\nIP = \"127.0.0.1\"\nPort = {port}\nAlternativePort = {(alternativePort == 0 ? FreePort() : alternativePort)}\n{extraToml}");
            return port;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A licence held in memory, as the check leaves it, with one product whose features are
        /// given as (id, quantity); a null quantity is unmetered.
        /// </summary>
        public static LicenseInfo License(int seats, params (int id, int? quantity)[] features)
        {
            return new LicenseInfo("lic-" + seats, 42, "hw", DateTimeOffset.UtcNow.AddYears(1), seats, 1, LicenseStatus.Valid, 30, 365, true, true)
                .WithProducts(new[] { new Product(1, "Product", features.Select(f => new Feature(f.id, "Feature " + f.id, false, null, f.quantity)).ToList()) });
        }

        public string Send(HttpMethod method, string path, HttpStatusCode expected = HttpStatusCode.OK, string body = null)
        {
            var response = Client.SendAsync(new HttpRequestMessage(method, path) { Content = body == null ? null : new StringContent(body) }).Result;
            Xunit.Assert.Equal(expected, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            Client.Dispose();
            Host.Dispose();
        }
    }
}
