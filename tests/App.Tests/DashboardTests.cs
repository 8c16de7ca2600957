/*
 * Drives the dashboard pages and the settings routes of a running TestService: password, proxy,
 * certificate with HTTPS, and the log rows. Besides the HTTP replies, it reads the files the
 * service writes, configuration.toml and the password file whose path the string table gives, to
 * check that secrets are not stored as plain text. The certificate test restarts the service on
 * the same port, because a saved certificate takes effect only at the next start.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using App.Resources;
using Newtonsoft.Json.Linq;
using Xunit;

namespace App.Tests
{
    public class DashboardTests
    {
        [Fact]
        public void PagesAreHtmlAndTheDashboardPasswordIsCheckedAndStoredEncrypted()
        {
            // With no password set, the page script should report passwordProtected as false.
            using var service = new TestService();
            Assert.Contains("var passwordProtected = false;", Page(service, ""));
            Assert.Contains("href=\"/\"", Page(service, "about"));
            Assert.Equal("{\"exists\":false}", service.Send(HttpMethod.Get, "password_exists"));

            // Only a check that the stored file does not contain "s3cret" is made; its format is
            // not examined.
            service.Send(HttpMethod.Post, "password", body: "{\"password\": \"s3cret\"}");
            var stored = File.ReadAllText(StringTable.GetString177());
            Assert.NotEmpty(stored);
            Assert.DoesNotContain("s3cret", stored);
            Assert.Equal("{\"exists\":true}", service.Send(HttpMethod.Get, "password_exists"));
            Assert.Contains("var passwordProtected = true;", Page(service, ""));
            // A wrong password should get 401 and the right one 200.
            service.Send(HttpMethod.Post, "password_check", HttpStatusCode.Unauthorized, "{\"password\": \"wrong\"}");
            service.Send(HttpMethod.Post, "password_check", body: "{\"password\": \"s3cret\"}");

            // Posting an empty password is expected to remove protection altogether, not to set an
            // empty password.
            service.Send(HttpMethod.Post, "password", body: "{\"password\": \"\"}");
            Assert.Equal("{\"exists\":false}", service.Send(HttpMethod.Get, "password_exists"));
        }

        [Fact]
        public void ProxySettingsAreSavedBesideTheServerTableWithTheirPasswordEncrypted()
        {
            using var service = new TestService();
            // The proxy settings should go into configuration.toml next to the server port.
            service.Send(HttpMethod.Post, "proxy?useproxy=true&url=http://127.0.0.1:3128&username=bob&password=pr0xy");

            var toml = File.ReadAllText("configuration.toml");
            Assert.Contains("Port = " + service.Port, toml);
            Assert.Contains("[Proxy]", toml);
            Assert.DoesNotContain("pr0xy", toml);
            // The GET reply returns the password in plain form although the file does not contain
            // it, so the stored form must be reversible.
            Assert.Equal("{\"useProxy\":true,\"username\":\"bob\",\"password\":\"pr0xy\",\"url\":\"http://127.0.0.1:3128\"}",
                service.Send(HttpMethod.Get, "proxy"));
        }

        [Fact]
        public void SavedCertificateServesHttpsAtTheNextStartUntilItsFileIsMissingOrUnreadable()
        {
            // The certificate is stored in the AppTitle/data folder under the name server.lic. A
            // text file beside it should be left out of availableCertificates.
            var port = TestService.NewFolder();
            var httpsPort = TestService.FreePort();
            var data = Path.Combine(TestService.AppConfig.AppTitle, "data");
            Directory.CreateDirectory(data);
            using var rsa = RSA.Create(2048);
            // The validity runs from a day before now to a day after, so the certificate is valid
            // while the test runs.
            using var certificate = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllBytes(Path.Combine(data, "server.lic"), certificate.Export(X509ContentType.Pfx, "pfx-pw"));
            File.WriteAllText(Path.Combine(data, "notes.txt"), "not a certificate");

            // The first instance only saves the settings, and its GET reply should show them while
            // it still serves plain HTTP.
            var service = new TestService(port);
            Assert.Equal("{\"useCertificate\":false,\"availableCertificates\":[\"server.lic\"],\"certificate\":null,\"address\":null,\"port\":0}",
                service.Send(HttpMethod.Get, "certificate"));
            service.Send(HttpMethod.Post, "certificate", body:
                "{\"useCertificate\": true, \"fileName\": \"server.lic\", \"password\": \"pfx-pw\", \"address\": \"127.0.0.1\", \"port\": " + httpsPort + "}");
            Assert.Equal("{\"useCertificate\":true,\"availableCertificates\":[\"server.lic\"],\"certificate\":\"server.lic\",\"address\":\"127.0.0.1\",\"port\":" + httpsPort + "}",
                service.Send(HttpMethod.Get, "certificate"));
            Assert.DoesNotContain("pfx-pw", File.ReadAllText("configuration.toml"));
            // The instance is disposed by hand because the variable is assigned again, and the
            // port must be free for the next start.
            service.Dispose();

            // Redirects are not followed so the 302 can be seen. The self-signed certificate is
            // accepted only when its thumbprint matches the one created here.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                ServerCertificateCustomValidationCallback = (_, served, _, _) => served.Thumbprint == certificate.Thumbprint
            };
            using var client = new HttpClient(handler);
            service = new TestService(port);
            try
            {
                var redirect = client.GetAsync("http://127.0.0.1:" + port + "/info").Result;
                Assert.Equal(HttpStatusCode.Found, redirect.StatusCode);
                // Plain HTTP on the old port should redirect to the root of the HTTPS address, and
                // "info" is then appended to that root.
                Assert.Equal(new Uri("https://127.0.0.1:" + httpsPort + "/"), redirect.Headers.Location);
                Assert.Equal("Distributed License Server", client.GetStringAsync(redirect.Headers.Location + "info").Result);
            }
            finally
            {
                service.Dispose();
            }

            // With the certificate file gone, the next start should serve plain HTTP and write
            // UseCertificate = false into configuration.toml.
            File.Delete(Path.Combine(data, "server.lic"));
            using (service = new TestService(port))
            {
                Assert.Equal("Distributed License Server", service.Send(HttpMethod.Get, "info"));
                Assert.Contains("\"useCertificate\":false", service.Send(HttpMethod.Get, "certificate"));
                Assert.Contains("UseCertificate = false", File.ReadAllText("configuration.toml"));

                // An unreadable file is saved as the certificate, so the next start should fail to
                // load it.
                File.WriteAllText(Path.Combine(data, "server.lic"), "not a certificate");
                service.Send(HttpMethod.Post, "certificate", body:
                    "{\"useCertificate\": true, \"fileName\": \"server.lic\", \"password\": \"pfx-pw\", \"address\": \"127.0.0.1\", \"port\": " + httpsPort + "}");
            }
            // An unreadable certificate is logged as an error, and plain HTTP serves.
            using (service = new TestService(port))
            {
                Assert.Equal("Distributed License Server", service.Send(HttpMethod.Get, "info"));
                // The log row is matched by the colour from GetString33, which this test and the
                // failing-handler test pair with errors.
                Assert.Contains(JArray.Parse(service.Send(HttpMethod.Get, "logs")), row => (string)row["hexColor"] == StringTable.GetString33()
                    && ((string)row["msg"]).EndsWith("Сертификат не удалось загрузить. Сервер работает без HTTPS."));
            }
        }

        [Fact]
        public void LogRowsShowAnUnknownRouteAndAFailingHandlerInTheirColours()
        {
            // The rows should show the start message (GetString9 with the port), a 404 for an
            // unknown route and a failing handler, each in its own string-table colour.
            using var service = new TestService();
            Assert.Equal("Distributed License Server", service.Send(HttpMethod.Get, "info"));
            service.Send(HttpMethod.Get, "nothing", HttpStatusCode.NotFound);
            // A number that is not valid for deactivate is expected to make the handler fail with
            // 500.
            service.Send(HttpMethod.Post, "deactivate?number=abc", HttpStatusCode.InternalServerError);

            var rows = JArray.Parse(service.Send(HttpMethod.Get, "logs"));
            Assert.Contains(rows, row => (string)row["hexColor"] == StringTable.GetString35() && ((string)row["msg"]).EndsWith(string.Format(StringTable.GetString9(), service.Port)));
            Assert.Contains(rows, row => (string)row["hexColor"] == StringTable.GetString34() && ((string)row["msg"]).EndsWith("GET /nothing"));
            Assert.Contains(rows, row => (string)row["hexColor"] == StringTable.GetString33() && ((string)row["msg"]).EndsWith("POST /deactivate"));
        }

        private static string Page(TestService service, string path)
        {
            // The path is relative to the client's base address; the page must come back as 200
            // with a text/html media type.
            var response = service.Client.GetAsync(path).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
