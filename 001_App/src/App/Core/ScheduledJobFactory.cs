/*
 * Defines the three recurring background jobs and constructs their instances for the Quartz
 * scheduler. CreateJobs supplies the job and trigger pairs. When a trigger fires, Quartz calls
 * NewJob, which matches the job type's short name and wraps a freshly built job around the
 * registry's shared tracker list or the configuration held here. Any failure there is logged as
 * fatal and rethrown to the scheduler.
 */
using System;
using App.Resources;
using DistributedLicense.CheckLicense;
using DistributedLicense.Configuration;
using DistributedLicense.License;
using DistributedLicense.Session;
using DistributedLicense.Update;
using Handlers;
using Quartz;
using Quartz.Spi;
using Serilog;

namespace App.Core
{
    internal class ScheduledJobFactory : IJobFactory
    {
        private readonly RouteRegistry _routeRegistry;
        private readonly ApplicationConfiguration _applicationConfiguration;
        private readonly ServerConfiguration _serverConfiguration;

        public ScheduledJobFactory(
            RouteRegistry routeRegistry,
            ApplicationConfiguration applicationConfiguration,
            ServerConfiguration serverConfiguration)
        {
            _routeRegistry = routeRegistry;
            _applicationConfiguration = applicationConfiguration;
            _serverConfiguration = serverConfiguration;
        }

        /// <summary>
        /// All triggers fire once at start, then repeat forever: the license check hourly,
        /// inactive-session removal every 2 minutes and the update check every 24 hours. A missed
        /// firing runs immediately.
        /// </summary>
        public (IJobDetail, ITrigger)[] CreateJobs()
        {
            return new[]
            {
                (JobBuilder.Create<CheckLicenseJobWrapper>().Build(),
                    TriggerBuilder.Create().StartNow().WithSimpleSchedule(x => x.WithIntervalInHours(1).RepeatForever().WithMisfireHandlingInstructionFireNow()).Build()),
                (JobBuilder.Create<RemoveInactiveSessionsJobWrapper>().Build(),
                    TriggerBuilder.Create().StartNow().WithSimpleSchedule(x => x.WithIntervalInMinutes(2).RepeatForever().WithMisfireHandlingInstructionFireNow()).Build()),
                (JobBuilder.Create<CheckUpdateJobWrapper>().Build(),
                    TriggerBuilder.Create().StartNow().WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever().WithMisfireHandlingInstructionFireNow()).Build())
            };
        }

        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            try
            {
                // Only the unqualified type name is compared, so two job classes with the same
                // name in different namespaces would be treated alike.
                var type = bundle.JobDetail.JobType.Name;

                if (type == StringTable.GetString146())
                    return new CheckLicenseJobWrapper(CreateLicenseJob());

                if (type == StringTable.GetString147())
                    return new RemoveInactiveSessionsJobWrapper(new SessionRefreshJob(_routeRegistry.GetTrackers()));

                if (type == StringTable.GetString148())
                    return new CheckUpdateJobWrapper(_applicationConfiguration.Version);

                throw new NotImplementedException(type);
            }
            catch (Exception e)
            {
                Log.Fatal(e, StringTable.GetString149());
                throw;
            }
        }

        /// <summary>
        /// Nothing is pooled or disposed, so each firing's job is simply dropped.
        /// </summary>
        public void ReturnJob(IJob job)
        {
        }

        /// <summary>
        /// Validation sources are created anew on every call. Each license in the check gets its
        /// own API client through the lambda, and every client shares those sources, the server URL
        /// and the server configuration.
        /// </summary>
        public LicenseCheckJob CreateLicenseJob()
        {
            var endpoints = ValidationFactory.CreateValidationSources(_applicationConfiguration.AppTitle);

            return new LicenseCheckJob(
                _applicationConfiguration.AppTitle,
                _routeRegistry.GetTrackers(),
                licenseInfo => new LicenseApiClient(licenseInfo, endpoints, _applicationConfiguration.LicenseServerUrl, _serverConfiguration),
                endpoints);
        }
    }
}
