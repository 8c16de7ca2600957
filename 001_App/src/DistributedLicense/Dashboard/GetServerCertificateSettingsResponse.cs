/*
 * Certificate settings reply; apart from the available file list, fields stay default unless a
 * certificate is in use.
 */
namespace DistributedLicense.Dashboard
{
    public class GetServerCertificateSettingsResponse
    {
        public bool UseCertificate { get; set; }
        public string[] AvailableCertificates { get; set; }
        public string Certificate { get; set; }
        public string Address { get; set; }
        public uint Port { get; set; }
    }
}
