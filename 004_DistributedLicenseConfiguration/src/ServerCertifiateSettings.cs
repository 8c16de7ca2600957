/*
 * Concrete certificate settings that ServerConfiguration keeps and writes to its SSL table. Both
 * constructors replace a blank address with the wildcard "*", so Url is never built with an empty
 * host. The copy constructor lets any IServerCertifiateSettings, including the disabled preset, be
 * stored as this type.
 */
using System;
using System.IO;

namespace DistributedLicense.Configuration
{
    public class ServerCertifiateSettings : IServerCertifiateSettings
    {
        public string Url => $"https://{Address}:{Port}/";

        /// <summary>
        /// A password made only of whitespace counts as no password.
        /// </summary>
        public bool UsePassword => !String.IsNullOrWhiteSpace(Password);

        public bool UseCertificate { get; }

        public string Address { get; }

        public uint Port { get; }

        public string FileName { get; }

        /// <summary>
        /// Keeps only the last path segment, so "certs/server.pfx" gives "server.pfx".
        /// </summary>
        public string FileNameShort => Path.GetFileName(FileName);

        public string Password { get; }

        public ServerCertifiateSettings(string? address, uint port, string? pfxFileName, string? pfxPassword, bool useCertificate)
        {
            Address = String.IsNullOrWhiteSpace(address) ? "*" : address;
            Port = port;
            // The file name and password are stored as given, null included.
            FileName = pfxFileName;
            Password = pfxPassword;
            UseCertificate = useCertificate;
        }

        public ServerCertifiateSettings(IServerCertifiateSettings certifiateSettings)
        {
            // Fails early with ArgumentNullException rather than throwing a NullReferenceException
            // on the first property read.
            if (certifiateSettings == null)
                throw new ArgumentNullException(nameof(certifiateSettings));

            UseCertificate = certifiateSettings.UseCertificate;
            Address = String.IsNullOrWhiteSpace(certifiateSettings.Address) ? "*" : certifiateSettings.Address;
            Port = certifiateSettings.Port;
            FileName = certifiateSettings.FileName;
            Password = certifiateSettings.Password;
        }
    }
}
