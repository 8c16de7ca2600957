/*
 * Downloads the installer for the version given as the first argument and launches it with
 * elevated rights. Main copies credentials.json into the temp directory, which it also makes the
 * working directory, and blocks on DownloadInstaller. The credentials are always deleted
 * afterwards, and ExecuteAsAdmin runs only if the download succeeded.
 */
using DistributedLicense.Configuration;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace DistributedLicense.AppUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            // Without a version argument, Main reports the error and returns before touching any
            // files.
            if (args.Length < 1)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("The new version number of the " + ApplicationConfiguration.TITLE + " as the argument required");
                Console.ResetColor();
                return;
            }

            Directory.SetCurrentDirectory(Path.GetTempPath());
            File.Copy(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "credentials.json"), Path.Combine(Path.GetTempPath(), "credentials.json"), true);
            // Only the part after the first colon is kept, so "v:1.2.3" gives "1.2.3" and plain
            // "1.2.3" stays as is.
            var newVersion = args[0].Contains(":") ? args[0].Split(':')[1] : args[0];

            // The name is relative, so the download lands in the temp directory set as current
            // above.
            var installerName = "DistributedLicense_Setup_" + newVersion + ".exe";

            Console.Clear();
            Console.WriteLine("[Downloading the " + ApplicationConfiguration.TITLE + " installer]");
            try
            {
                // If this throws, the finally block still deletes the credentials, and the
                // exception skips the installer launch.
                DownloadInstaller(installerName).GetAwaiter().GetResult();
            }
            finally
            {
                File.Delete(Path.Combine(Path.GetTempPath(), "credentials.json"));
            }

            ExecuteAsAdmin(installerName);
        }

        private static async Task DownloadInstaller(string installerName)
        {
            try
            {
                WebClient webClient = new WebClient { Headers = { {HttpRequestHeader.Authorization, InstallerConfigurationProvider.GetAuthorizationHeader()}} };

                var cts = new CancellationTokenSource();
                Exception downloadError = null;
                // The handler records the error or cancellation, then cancels the token so the
                // polling loop below ends.
                webClient.DownloadFileCompleted += delegate (object s, AsyncCompletedEventArgs e)
                {
                    downloadError = e.Error ?? (e.Cancelled ? new OperationCanceledException("The download was cancelled") : null);
                    cts.Cancel();
                };
                webClient.DownloadFileAsync(new Uri(InstallerConfigurationProvider.INSTALLER_LINK), installerName);
                webClient.DownloadProgressChanged += delegate (object s, DownloadProgressChangedEventArgs e)
                {
                    // The bar is always 100 characters, so 40% draws 40 '#' and 60 spaces, and
                    // '\r' redraws the same line.
                    Console.Write("\r[" + new string('#', e.ProgressPercentage) + new string(' ', 100 - e.ProgressPercentage) + "] " + e.ProgressPercentage + "%");
                };

                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(100);
                }

                if (downloadError != null)
                {
                    // This rethrows the captured failure so the catch below reports it.
                    throw downloadError;
                }
            }
            catch (Exception e)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Downloading of " + installerName + " failed (" + e.Message + ")" + Environment.NewLine + "  " + e.StackTrace);
                Console.ResetColor();
                // Rethrowing makes Main skip launching the installer.
                throw;
            }
        }

        private static void ExecuteAsAdmin(string fileName)
        {
            // The "runas" verb with shell execute asks Windows to start the installer elevated;
            // Start does not wait for it to finish.
            var process = new Process { StartInfo = { FileName = fileName, UseShellExecute = true, Verb = "runas" } };
            process.Start();
        }
    }
}
