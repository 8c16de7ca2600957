/*
 * Entry point that hosts LicenseWindowsService through Topshelf, built from one
 * ApplicationConfiguration object that is created inside the host setup.
 */
using System.Reflection;
using App.Resources;
using DistributedLicense.Configuration;
using Topshelf;

namespace App.Core
{
    internal class ServiceBootstrapper
    {
        private static void Main(string[] args)
        {
            HostFactory.Run(x =>
            {
                var assembly = typeof(ServiceBootstrapper).Assembly;

                var appConfiguration = new ApplicationConfiguration(
                    GetExecutableName(),
                    ApplicationConfiguration.TITLE,
                    ApplicationConfiguration.SERVICE_NAME,
                    assembly);

                // The allow-service-logs switch sets LogJobsDetails on the same configuration
                // object that is handed to the service below.
                x.AddCommandLineSwitch("allow-service-logs", flag => appConfiguration.LogJobsDetails = flag);

                x.Service<LicenseWindowsService>(() => new LicenseWindowsService(appConfiguration));
                // The service runs as LocalSystem and starts automatically with a delay after
                // boot.
                x.RunAsLocalSystem();
                x.StartAutomaticallyDelayed();
                x.SetDisplayName(appConfiguration.AppTitle);
                x.SetServiceName(appConfiguration.ServiceName);

                // Recovery restarts the service 1 minute after its first failure and 10 minutes
                // after its second.
                x.EnableServiceRecovery(rc =>
                {
                    rc.RestartService(delayInMinutes: 1);
                    rc.RestartService(delayInMinutes: 10);
                });
            });
        }

        private static string GetExecutableName()
        {
            return StringTable.GetString42();
        }
    }
}
