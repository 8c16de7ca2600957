/*
 * Builds and runs the license service through chained calls that each return the same host. The
 * steps are: set up logging, check that a validation source is available, register trackers for
 * loaded licenses, start a Quartz scheduler, a route handler and a discovery listener. The
 * constructor creates the route registry and job factory once, and routes and scheduled jobs share
 * them, so both see the same trackers. StartServer records whether the configured port was taken
 * and StartDiscovery reads that flag, so discovery must come after the server. Dispose cancels the
 * shared token, shuts down the scheduler and disposes the server.
 */
using Newtonsoft.Json;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;

namespace App.Core
{
    using DistributedLicense;
    using DistributedLicense.Configuration;
    using DistributedLicense.License;
    using EmbedIO;
    using EmbedIO.Actions;
    using EmbedIO.WebApi;
    using Handlers;
    using Newtonsoft.Json.Serialization;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using System.Threading.Tasks;
    using Topshelf;
    using Swan;
    using Swan.Logging;
    using Quartz.Logging;
    using Serilog;
    using Serilog.Events;
    using App.Resources;
    using System.Security.Cryptography;

    internal partial class LicenseHost : IDisposable
    {
        private readonly ApplicationConfiguration appConfig;
        private readonly ServerConfiguration serverConfig;
        private readonly RouteRegistry routeRegistry;
        /// <summary>
        /// Its token is passed when the scheduler is fetched, and it is cancelled in Dispose.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Built with the same registry and configurations as the routes; it supplies the job list
        /// and also serves as the scheduler's job factory.
        /// </summary>
        private ScheduledJobFactory jobFactory;
        /// <summary>
        /// Null until StartScheduler runs, which is why Dispose uses a null-conditional call.
        /// </summary>
        private IScheduler scheduler;
        /// <summary>
        /// Set by StartServer when another TCP listener already holds the configured port; stays
        /// false if StartServer has not run.
        /// </summary>
        private bool useAlternativePort;
        private bool disposed;
        public LicenseHost(ApplicationConfiguration applicationConfiguration, ServerConfiguration serverConfiguration = null)
        {
            // Only the application configuration is required here; the server configuration may be
            // null, but StartServer throws without it.
            appConfig = applicationConfiguration ?? throw new ArgumentNullException(StringTable.GetString0());
            serverConfig = serverConfiguration;
            routeRegistry = new RouteRegistry();
            cancellationTokenSource = new CancellationTokenSource();
            jobFactory = new ScheduledJobFactory(routeRegistry, appConfig, serverConfig);
        }

        #region FluentApi

        /// <summary>
        /// Runs the logging setup before writing startMessage, so this and later steps in the chain
        /// log through it; Environment.UserInteractive is passed to that setup.
        /// </summary>
        public LicenseHost ConfigureLogging(string startMessage, bool useSerilog = true)
        {
            LoggingSetup.Configure(appConfig.ServiceName, appConfig.AppTitle, useSerilog, Environment.UserInteractive, null);
            Log2.LogInfo(startMessage);
            return this;
        }

        /// <summary>
        /// Startup fails with an exception when no validation source reports itself available;
        /// otherwise connection info from the config provider is synced into those writers.
        /// </summary>
        public LicenseHost VerifyLicenseFiles()
        {
            IConfigurationWriter[] writers = ValidationFactory.CreateValidationSources(appConfig.AppTitle);

            // All(x => !x) is true when every source is unavailable and also for an empty array,
            // so having no sources at all also aborts startup.
            if (writers.Select(x => x.IsAvailable()).ToList().All(x => !x))
            {
                Log2.LogError(null, StringTable.GetString1());
                throw new Exception();
            }

            ConnectionHelpers.SyncConnectionInfo(ValidationFactory.CreateConfigProvider(), writers);

            Log2.LogInfo(StringTable.GetString2());

            return this;
        }

        public LicenseHost ReportLicenses(IReadOnlyList<LicenseInfo> licenses)
        {
            // Duplicates are removed before the trackers are built, so the tracker list and the index
            // used for deletion below refer to the same positions.
            licenses = RemoveDuplicateLicenses(licenses);

            // RemoveDuplicateLicenses never returns null, so an empty input lands here; it still
            // replaces any earlier trackers with an empty list.
            if (licenses == null || !licenses.Any())
            {
                routeRegistry.SetTrackers(new List<LicenseTracker>());

                Log2.LogInfo(StringTable.GetString3());

                return this;
            }

            // One tracker per license, in the same order; a license that is not OK gets a tracker
            // built with null, so its position is kept.
            routeRegistry.SetTrackers(licenses.Select(x => new LicenseTracker(x.IsOk ? x : null)).ToList());

            for (int index = 0; index < licenses.Count; index++)
            {
                if (licenses[index].IsOk)
                {
                    // Displayed numbers start at 1, and the last argument picks one of two strings
                    // depending on whether the seat count is exactly 1.
                    Log2.LogInfo(string.Format(StringTable.GetString4(), index + 1, licenses[index].NumberOfSeats, licenses[index].NumberOfSeats == 1 ? StringTable.GetString6() : StringTable.GetString5()));
                }
                else
                {
                    // The index passed is the license's position in the deduplicated list.
                    LicenseStorage.DeleteLicense(appConfig.AppTitle, index);

                    Log2.LogWarning(string.Format(StringTable.GetString7(), index + 1, licenses[index].LicenseStatus));
                }
            }

            return this;
        }

        public LicenseHost StartServer()
        {
            if (serverConfig == null)
            {
                throw new ArgumentNullException(StringTable.GetString8());
            }

            try
            {
                // The routes get the shared registry and job factory, so requests see the trackers
                // set by ReportLicenses.
                licenseServer = new LicenseRouteHandler(serverConfig, RouteFactory.CreateRoutes(routeRegistry, appConfig, serverConfig, jobFactory));

                // The port is probed before starting, so the handler is told which of the two
                // ports to bind.
                useAlternativePort = IsPortInUse(serverConfig.IPAddress, serverConfig.Port);

                Log2.LogInfo(string.Format(StringTable.GetString9(), useAlternativePort ? serverConfig.AlternativePort : serverConfig.Port));

                licenseServer.Start(useAlternativePort);

                Log2.LogInfo(string.Format(StringTable.GetString10(), serverConfig.IPAddress));

                if (!string.IsNullOrWhiteSpace(serverConfig.Alias))
                {
                    Log2.LogInfo(StringTable.GetString11() + serverConfig.Alias + StringTable.GetString6());
                }

                // HTTPS details are logged only when certificate use is enabled and the handler
                // reports that it forces HTTPS; missing certificate settings count as disabled.
                if ((serverConfig.ServerCertifiateSettings?.UseCertificate ?? false) && licenseServer.ForceHttps())
                {
                    Log2.LogInfo(string.Format(StringTable.GetString12(), serverConfig.ServerCertifiateSettings.Port));
                    Log2.LogInfo(StringTable.GetString13() + serverConfig.ServerCertifiateSettings.Url + StringTable.GetString6());
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown, so a failed server start aborts the rest of
                // the chain.
                Log2.LogError(ex, StringTable.GetString14());
                throw;
            }

            return this;
        }

        public LicenseHost StartScheduler()
        {
            try
            {
                // Blocks on the async setup so the fluent chain stays synchronous.
                StartSchedulerAsync().GetAwaiter().GetResult();

                Log2.LogInfo(StringTable.GetString15());
            }
            catch (Exception ex)
            {
                Log2.LogError(ex, StringTable.GetString16());
                throw;
            }

            return this;
        }

        public LicenseHost StartDiscovery()
        {
            try
            {
                // Advertises the port the server actually bound, which is only known after
                // StartServer.
                DiscoveryListener.StartListening(serverConfig.IPAddress, useAlternativePort ? serverConfig.AlternativePort : serverConfig.Port);

                Log2.LogInfo(StringTable.GetString17());
            }
            catch (Exception ex)
            {
                // Unlike the other start steps, this error is only logged, so the service keeps
                // running without discovery.
                Log2.LogError(ex, StringTable.GetString18());
            }

            return this;
        }

        public LicenseHost RecoverPasswordFile()
        {
            // A false result is silent; only a successful recovery is logged.
            if (PasswordFile.TryRecover())
            {
                Log2.LogInfo(StringTable.GetString19());
            }

            return this;
        }

        #endregion

        private async Task StartSchedulerAsync()
        {
            if (appConfig.LogJobsDetails)
            {
                // Quartz's log output is redirected only when job details are requested in the
                // configuration.
                LogProvider.SetCurrentLogProvider(new QuartzLogProvider());
            }

            // The scheduler factory gets one property, keyed by GetString184, with the value 10.
            scheduler = await new StdSchedulerFactory(new NameValueCollection { { StringTable.GetString184(), 10.ToString() } }).GetScheduler(cancellationTokenSource.Token);
            // The job factory must be set before jobs are scheduled, so that jobs are created with
            // the shared registry and configurations.
            scheduler.JobFactory = jobFactory;
            await scheduler.Start();

            foreach (var scheduleJobInfo in jobFactory.CreateJobs())
            {
                // Item1 is the job and Item2 its trigger, the order ScheduleJob expects.
                await scheduler.ScheduleJob(scheduleJobInfo.Item1, scheduleJobInfo.Item2);
            }
        }

        public void Dispose()
        {
            // The flag makes repeated calls harmless. The token is cancelled before shutdown, which
            // is awaited without it; shutdown does not wait for running jobs.
            if (!disposed)
            {
                disposed = true;
                cancellationTokenSource.Cancel();
                scheduler?.Shutdown(false).GetAwaiter().GetResult();
                licenseServer?.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Keeps the first license for each Id, in input order, and turns null input into an empty
        /// list. For Ids 1, 2, 1, 3 the result holds Ids 1, 2 and 3. Each item is checked by a
        /// linear scan, so the cost grows with the square of the count.
        /// </summary>
        private static IReadOnlyList<LicenseInfo> RemoveDuplicateLicenses(IReadOnlyList<LicenseInfo> licenses)
        {
            var unique = new List<LicenseInfo>();

            foreach (var licenseInfo in licenses ?? Array.Empty<LicenseInfo>())
            {
                if (!unique.Any(x => x.Id == licenseInfo.Id)) // If some merged list from multiple users will have mutliple licenses, we're taking first
                {
                    unique.Add(licenseInfo);
                }
            }

            return unique;
        }

        /// <summary>
        /// The port counts as taken when an active TCP listener uses it on the given address or on
        /// the IPv4 or IPv6 wildcard address.
        /// </summary>
        private static bool IsPortInUse(IPAddress address, uint port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(x =>
                (x.Address.Equals(address) && x.Port == port) || (x.Address.Equals(IPAddress.Any) && x.Port == port) || (x.Address.Equals(IPAddress.IPv6Any) && x.Port == port));
        }
    }
}
