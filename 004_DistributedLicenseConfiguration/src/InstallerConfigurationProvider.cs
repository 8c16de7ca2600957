using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace DistributedLicense.Configuration
{
    public class InstallerConfigurationProvider
    {
        public static readonly string INSTALLER_VERSION_LINK = "https://downloads.example/production/version.txt";
        public static readonly string INSTALLER_LINK = "https://downloads.example/production/DistributedLicense_Setup.exe";

        public static string GetAuthorizationHeader()
        {
            Credentials credentials = JsonConvert.DeserializeObject<Credentials>(File.ReadAllText("credentials.json"));
            return $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.User}:{credentials.Password}"))}";
        }

        public class Credentials
        {
            public string? User { get; set; }
            public string? Password { get; set; }
        }
    }
}
