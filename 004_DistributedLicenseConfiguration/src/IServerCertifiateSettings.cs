/*
 * PFX certificate binding options, implemented by the disabled preset and by
 * ServerCertifiateSettings, which can copy any implementation.
 */
namespace DistributedLicense.Configuration
{
    public interface IServerCertifiateSettings
    {
        bool UseCertificate { get; }
        string Address { get; }
        uint Port { get; }
        string FileName { get; }
        string Password { get; }
    }
}
