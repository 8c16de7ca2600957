/*
 * Shows and updates the server's HTTPS certificate settings. GET reloads configuration from file
 * and returns the certificate file names found for the application title. It adds the current
 * address, port and certificate name only when a certificate is enabled. POST reads a JSON body,
 * turns the chosen file name into a full path and stores the result. Every other method gets 404.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using App.Core;
using App.Resources;
using DistributedLicense.Configuration;
using Newtonsoft.Json;

namespace DistributedLicense.Dashboard
{
    internal class ServerCertificateSettingsRequestHandler : IRequestProcessor
    {
        private readonly ServerConfiguration serverConfiguration;
        private readonly ApplicationConfiguration applicationConfiguration;

        public ServerCertificateSettingsRequestHandler(ServerConfiguration configuration, ApplicationConfiguration applicationConfiguration)
        {
            serverConfiguration = configuration;
            this.applicationConfiguration = applicationConfiguration;
        }

        ApiResponse2 IRequestProcessor.Handle(RequestInfo request)
        {
            // GET
            if (request.HttpMethod() == HttpMethod.Get)
            {
                serverConfiguration.ReloadSettingsFromFile();

                var availableCertificates = DataFiles.GetFileNames(applicationConfiguration.AppTitle);

                var response = new GetServerCertificateSettingsResponse
                {
                    AvailableCertificates = availableCertificates
                };

                // A null settings object counts as disabled, leaving UseCertificate false, Port 0,
                // and Address and Certificate null in the reply.
                if (serverConfiguration.ServerCertifiateSettings?.UseCertificate ?? false)
                {
                    response.Address = serverConfiguration.ServerCertifiateSettings.Address;
                    response.Port = serverConfiguration.ServerCertifiateSettings.Port;
                    response.Certificate = serverConfiguration.ServerCertifiateSettings.FileNameShort;
                    response.UseCertificate = serverConfiguration.ServerCertifiateSettings.UseCertificate;
                }

                return ApiResponse2.FromObject(response);
            }

            // POST
            if (request.HttpMethod() == HttpMethod.Post)
            {
                Log2.LogDebug(StringTable.GetString272());

                PostServerCertificateRequest postServerCertificateRequest = null;

                // The body stream is read to its end here and disposed together with the reader.
                using (var reader = new StreamReader(request.Body()))
                {
                    postServerCertificateRequest = JsonConvert.DeserializeObject<PostServerCertificateRequest>(reader.ReadToEnd());
                    // The posted name is combined by DataFiles with the application title into a
                    // full path before the settings are stored.
                    postServerCertificateRequest.FileName = DataFiles.GetFilePath(applicationConfiguration.AppTitle, postServerCertificateRequest.FileName);
                }

                serverConfiguration.UpdateCertificateSettings(postServerCertificateRequest);
                return ApiResponse2.Ok();
            }

            return ApiResponse2.WithStatus(HttpStatusCode.NotFound, null);
        }
    }
}
