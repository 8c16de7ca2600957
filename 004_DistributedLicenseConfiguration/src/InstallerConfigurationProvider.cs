/*
 * Builds the download locations of the installer and its version file from a host that can be set
 * by an environment variable. It also produces an HTTP Basic authorization header from credentials
 * kept in a local JSON file.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace DistributedLicense.Configuration
{
    public class InstallerConfigurationProvider
    {
        /// <summary>
        /// The environment variable overrides the built-in host. Both paths below are appended to
        /// it directly, so a host given there should not end with a slash.
        /// </summary>
        private static readonly string DOWNLOADS_HOST = Environment.GetEnvironmentVariable("DISTRIBUTED_LICENSE_DOWNLOADS_HOST") ?? "https://downloads.example";
        public static readonly string INSTALLER_VERSION_LINK = DOWNLOADS_HOST + "/production/version.txt";
        public static readonly string INSTALLER_LINK = DOWNLOADS_HOST + "/production/DistributedLicense_Setup.exe";

        public static string GetAuthorizationHeader()
        {
            // The relative file name is resolved against the current working directory, and
            // File.ReadAllText throws if the file is missing.
            Credentials credentials = JsonConvert.DeserializeObject<Credentials>(File.ReadAllText("credentials.json"));
            // For example, User "u" and Password "p" encode "u:p" and give "Basic dTpw".
            return $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.User}:{credentials.Password}"))}";
        }

        public class Credentials
        {
            public string? User { get; set; }
            public string? Password { get; set; }
        }
    }
}
