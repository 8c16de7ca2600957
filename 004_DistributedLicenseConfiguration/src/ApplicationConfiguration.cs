/*
 * Holds the license server URL, the app title and the service name, which cannot change after
 * construction. It also holds a settable jobs-logging flag and an optional version string read
 * from an assembly's metadata.
 */
using System.Reflection;

namespace DistributedLicense.Configuration
{
    public class ApplicationConfiguration
    {
        public static readonly string TITLE = "ValvaRia Distributed License Server";
        public static readonly string SERVICE_NAME = "ValvariaDL";

        public ApplicationConfiguration(string licenseServerUrl, string appTitle, string serviceName, Assembly? assembly = null)
        {
            LicenseServerUrl = licenseServerUrl;
            AppTitle = appTitle;
            ServiceName = serviceName;
            // Version stays null when no assembly is passed; it can still be assigned later
            // through its setter.
            Version = (assembly == null) ? null : GetAppVersionStr(assembly);
        }

        public string LicenseServerUrl { get; }

        public string AppTitle { get; }

        public string ServiceName { get; }

        public bool LogJobsDetails { get; set; }

        public string? Version { get; set; }

        private static string GetAppVersionStr(Assembly assembly) {
            int revisionSegment = 4; // Major.Minor.Build.Revision
            return assembly.GetName().Version!.ToString(revisionSegment);
        }
    }
}
