/*
 * Fetches the latest installer version string and publishes it in the static LatestVersion when it
 * is newer than the running version. LatestVersion is shared by all instances and is cleared at
 * the start of every check, so a failed check, or one that finds nothing newer, leaves it null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DistributedLicense.Configuration;

namespace App.Core
{
    internal class UpdateChecker
    {
        private static string latestVersion;

        public async Task CheckForUpdateAsync(string currentVersion)
        {
            LatestVersion = null;
            String verStr = String.Empty;

            try
            {
                Log2.LogNotice("Checking for an update.");
                // The current version is parsed first, so a malformed one fails in the catch
                // before any network call is made.
                var currentAppVersion = Version.Parse(currentVersion);

                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", InstallerConfigurationProvider.GetAuthorizationHeader());
                    verStr = await httpClient.GetStringAsync(InstallerConfigurationProvider.INSTALLER_VERSION_LINK);

                    var lastVersion = Version.Parse(verStr);

                    // Version compares each part numerically, so 1.2.10 counts as newer than
                    // 1.2.9.
                    if (lastVersion > currentAppVersion)
                    {
                        LatestVersion = verStr;
                        Log2.LogNotice("Found new installer version - " + verStr + ". Installation on each client app will start soon.");
                    }
                    else
                    {
                        Log2.LogNotice("No updates.");
                    }
                }
            }
            catch (Exception ex)
            {
                // verStr is still empty if the request failed, or holds the unparsed response if
                // Version.Parse failed; every error is logged and swallowed.
                Log2.LogError(ex, "Failed to fetch installer version from network. Current installer version is " + currentVersion + ". Last found version is " + verStr + ". Skip for next try.");
            }
        }

        public static string LatestVersion
        {
            get { return latestVersion; }
            private set { latestVersion = value; }
        }
    }
}
