/*
 * Certificate settings posted as JSON. Port falls back to 443 when omitted, and FileName is later
 * turned into a full path.
 */
using DistributedLicense.Configuration;

namespace DistributedLicense.Dashboard
{
    public class PostServerCertificateRequest : IServerCertifiateSettings
    {
        public string Address { get; set; }
        public uint Port { get; set; } = 443;
        public string FileName { get; set; }
        public string Password { get; set; }
        public bool UseCertificate { get; set; }
    }
}
