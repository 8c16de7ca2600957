/*
 * A fixed preset that turns certificate use off, with a wildcard address, port 0, and an empty
 * file name and password.
 */
namespace DistributedLicense.Configuration
{
    public class DisabledServerCertifiate : IServerCertifiateSettings
    {
        public bool UseCertificate => false;

        public string Address => "*";

        public uint Port => 0;

        public string FileName => string.Empty;

        public string Password => string.Empty;
    }
}
